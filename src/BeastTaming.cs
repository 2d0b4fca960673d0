/*
 * Makes a fixed set of creatures tameable and runs their life after taming, mostly through Harmony
 * patches on the game's own classes. When the scene wakes, Setup adds the taming, breeding and
 * food parts each listed prefab needs. A once-a-second tick walks BeastTag.Live to resize, heal,
 * wake, graze and re-boost beasts, and it rebuilds the static Sleepers, FarmTamed and FarmTags
 * sets that the AI patches read every frame. State that every machine must see lives in ZDO keys:
 * owner, sleep and tranquilizer end times, boost, and the tamer's copied numbers. A command that
 * changes a beast goes through Send, which applies it at once on the machine that owns the beast's
 * ZDO and otherwise routes an RPC there.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    internal static class BeastTaming
    {
        /// <summary>
        /// Default food list for Bjorn. It becomes that species' DefaultFood, so it is the default
        /// value of its Beastmaster.Food config entry.
        /// </summary>
        private const string BearFood = "RawMeat, DeerMeat, NeckTail, WolfMeat, LoxMeat, HareMeat, ChickenMeat, SerpentMeat, BugMeat, AsksvinMeat, VoltureMeat, BonemawSerpentMeat";
        /// <summary>
        /// Passed to Shared.Retune together with the Bjorn food entry in Bind.
        /// </summary>
        private const string BearFoodBefore = "Honey, Raspberry, Blueberries, Cloudberry, RawMeat";
        private const string MooseFood = "Barley, Flax, Carrot, Turnip, Onion, Raspberry, Blueberries, Cloudberry, Vineberry, Fiddleheadfern";
        private const string Section = "Beastmaster";
        private const string SkillIdentifier = "quaveto.taming";
        /// <summary>
        /// RPC names registered in RegisterPatch on every Game start; each machine must use the
        /// same strings or routed calls find no handler.
        /// </summary>
        private const string CommandRpc = "QUAVETO_BeastCommand";
        private const string TamedRpc = "QUAVETO_BeastTamed";

        /// <summary>
        /// Command codes carried by CommandRpc and read by Apply; any other value falls through
        /// Apply's switch and does nothing.
        /// </summary>
        private const int CmdFollow = 1;
        private const int CmdStay = 2;
        private const int CmdFed = 3;

        internal enum Role { Combat, Farm }

        /// <summary>
        /// One tameable kind. Food is bound only when DefaultFood is set, so for the other kinds
        /// IsFood is always false and Setup leaves the game's consume list alone. FoodParsed
        /// remembers the exact text last split into FoodNames, so FoodOf re-parses only when the
        /// config text changes.
        /// </summary>
        internal sealed class Species
        {
            internal string Prefab;
            internal Role Role;
            internal bool Vanilla;
            internal string DefaultFood;
            internal string Trophy;
            internal ConfigEntry<string> Food;
            internal string FoodParsed;
            internal readonly HashSet<string> FoodNames = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// Setup makes a Combat kind commandable, which lets it follow or stay on E when
            /// CombatFollow is on.
            /// </summary>
            internal bool Combat { get { return Role == Role.Combat; } }
        }

        /// <summary>
        /// The kinds handled here; Find and every per-species loop read this table. Vanilla false
        /// marks a kind that gets its own Procreation and BreedMaxNearby limit, and that
        /// NewKindsNeedBeastmaster can keep from taming.
        /// </summary>
        internal static readonly Species[] All = new[]
        {
            new Species { Prefab = "Boar", Role = Role.Combat, Vanilla = true, Trophy = "TrophyBoar" },
            new Species { Prefab = "Wolf", Role = Role.Combat, Vanilla = true, Trophy = "TrophyWolf" },
            new Species { Prefab = "Lox", Role = Role.Combat, Vanilla = true, Trophy = "TrophyLox" },
            new Species { Prefab = "Asksvin", Role = Role.Combat, Vanilla = true, Trophy = "TrophyAsksvin" },
            new Species { Prefab = "Moose", Role = Role.Combat, Vanilla = true, Trophy = "TrophyMoose",
                DefaultFood = MooseFood },
            new Species { Prefab = "Bjorn", Role = Role.Combat, Vanilla = false, Trophy = "TrophyBjorn",
                DefaultFood = BearFood }
        };

        /// <summary>
        /// ZDO keys are hashed with GetStableHashCode, so every machine derives the same int.
        /// BeastKey set to 1 is what IsBeast tests.
        /// </summary>
        internal static readonly int BeastKey = "quaveto_beast".GetStableHashCode();
        internal static readonly int OwnerKey = "quaveto_beastOwner".GetStableHashCode();
        internal static readonly int OwnerNameKey = "quaveto_beastOwnerName".GetStableHashCode();
        /// <summary>
        /// Sleep, calm and tranquilizer ends are absolute Chieftains.NowMs times in milliseconds; 0
        /// means none is running.
        /// </summary>
        internal static readonly int SleepEndKey = "quaveto_sleepEnd".GetStableHashCode();
        internal static readonly int CalmEndKey = "quaveto_calmEnd".GetStableHashCode();
        internal static readonly int TranqEndKey = "quaveto_tranqEnd".GetStableHashCode();
        private static readonly int SleepByKey = "quaveto_sleepBy".GetStableHashCode();
        private static readonly int SleepByNameKey = "quaveto_sleepByName".GetStableHashCode();
        private static readonly int SleepStarsKey = "quaveto_sleepStars".GetStableHashCode();

        /// <summary>
        /// Reads as true before Bind has run, so code that runs early behaves as if the feature
        /// were on.
        /// </summary>
        private static ConfigEntry<bool> _enabled; internal static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        // tamed size per kind, parsed from the config
        private static readonly Dictionary<string, float> TamedSizes = new Dictionary<string, float>(StringComparer.Ordinal);
        private static string _tamedSizeFrom;
        /// <summary>
        /// Returns a tamed beast's scale factor. The "Kind: percent" list is parsed only when its
        /// text differs from _tamedSizeFrom. Example: "Bjorn: 60, Wolf: 250" gives Bjorn 0.6, and
        /// Wolf is clamped to 200 so it gives 2.0. A kind that is not listed, or a null prefab,
        /// gives 1.
        /// </summary>
        internal static float TamedSize(string prefab)
        {
            // Fallback text used while the config entry is not bound yet.
            string text = _tamedSize?.Value ?? "Bjorn: 60";
            if (text != _tamedSizeFrom)
            {
                TamedSizes.Clear();
                foreach (string item in text.Split(','))
                {
                    string[] parts = item.Split(':');
                    // An item without exactly one colon, with an empty kind, or with a number that
                    // does not parse is skipped silently. The invariant culture makes "60.5" parse
                    // the same way on every locale.
                    if (parts.Length == 2 && parts[0].Trim().Length > 0 &&
                        float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float value))
                        TamedSizes[parts[0].Trim()] = Mathf.Clamp(value, 10f, 200f) / 100f;
                }
                // The text is stored only after a full parse, so the next call with the same text
                // reuses the dictionary.
                _tamedSizeFrom = text;
            }
            float percent;
            return prefab != null && TamedSizes.TryGetValue(prefab, out percent) ? percent : 1f;
        }
        /// <summary>
        /// Tame uses this to cap a beast's level at MaxStars + 1, because level 1 means no stars.
        /// </summary>
        private static ConfigEntry<int> _maxStars; internal static int MaxStars { get { return Mathf.Clamp(_maxStars?.Value ?? 15, 0, 15); } }
        private static ConfigEntry<float> _healthAbove;
        private static ConfigEntry<float> _damageAbove;
        private static ConfigEntry<bool> _combatFollow;
        private static ConfigEntry<KeyCode> _followAllKey;
        private static ConfigEntry<float> _followAllRadius;
        private static ConfigEntry<float> _holdSeconds; internal static float HoldSeconds { get { return Mathf.Clamp(_holdSeconds?.Value ?? 1f, 0.3f, 5f); } }
        private static ConfigEntry<int> _farmCap;
        private static ConfigEntry<float> _farmCapRadius;
        private static ConfigEntry<int> _breedNearby;
        private static ConfigEntry<float> _tameGain;
        private static ConfigEntry<float> _hitGain;
        private static ConfigEntry<string> _tamedSize;
        private static ConfigEntry<float> _tamingMinutes;
        private static ConfigEntry<bool> _newNeedBeastmaster;
        private static ConfigEntry<float> _skillPet;
        private static ConfigEntry<float> _tamedMaxHealth;
        private static ConfigEntry<float> _feedHeal;
        private static ConfigEntry<float> _feedHealSeconds;

        internal static readonly int BoostKey = "quaveto_beastBoost".GetStableHashCode();
        internal static readonly int SummonTokenKey = "quaveto_bmSummonToken".GetStableHashCode();
        internal static readonly int SummonEpochKey = "quaveto_bmSummonEpoch".GetStableHashCode();
        internal static readonly int SummonBoostKey = "quaveto_bmSummonBoost".GetStableHashCode();
        internal static readonly int SummonHealthKey = "quaveto_bmSummonHp".GetStableHashCode();
        internal static readonly int SummonDamageKey = "quaveto_bmSummonDmg".GetStableHashCode();
        internal static readonly int SpiritEndKey = "quaveto_bmSpiritEnd".GetStableHashCode();

        private static SkillConfig _skillConfig;
        internal static Skills.SkillType Skill = Skills.SkillType.None;

        /// <summary>
        /// _nextTick throttles TickPatch to once per second. _itemMask caches the "item" layer mask
        /// the first time Graze runs.
        /// </summary>
        private static float _nextTick;
        private static int _itemMask;
        /// <summary>
        /// _pressed and _pressedAt hold a pending E press. InteractPatch sets them, and HoldPatch
        /// resolves them into a short press or a hold.
        /// </summary>
        private static BeastTag _pressed;
        private static float _pressedAt;
        /// <summary>
        /// _breeder is set only while Procreate or GrowUpdate runs, so InheritPatch can tell which
        /// parent a newly awoken Character came from. _breeding separates a birth from a young one
        /// growing up.
        /// </summary>
        private static ZDO _breeder;
        private static bool _breeding;

        /// <summary>
        /// Rebuilt on every tick and also changed at once by SleepPatch. The UpdateAI patches test
        /// membership every frame, so a beast's AI freezes or farms only while it is in these sets.
        /// </summary>
        private readonly static HashSet<BaseAI> Sleepers = new HashSet<BaseAI>();
        private readonly static HashSet<BaseAI> FarmTamed = new HashSet<BaseAI>();
        private readonly static Dictionary<BaseAI, BeastTag> FarmTags = new Dictionary<BaseAI, BeastTag>();
        /// <summary>
        /// Reused buffer for GetPlayersInRange in TameSpeedPatch, so no new list is allocated on
        /// each call.
        /// </summary>
        private readonly static List<Player> Near = new List<Player>();

        // caps the maximum health of any tamed creature at TamedMaxHealth (0 = no cap)
        internal static void CapTamedHealth(Character character)
        {
            // Fallback 20000 applies before Bind. Example: with a cap of 20000, a tamed creature
            // at 35000 max drops to 20000; a cap of 0 turns the ceiling off.
            float cap = _tamedMaxHealth?.Value ?? 20000f;
            if (cap > 0f && character != null && character.IsTamed() && character.GetMaxHealth() > cap)
                character.SetMaxHealth(cap);
        }

        internal static float SkillPetPercent
        {
            // Clamped to 0..5 percent per skill level, matching the config range even if the
            // stored value drifts.
            get { return Mathf.Clamp(_skillPet?.Value ?? 0.2f, 0f, 5f); }
        }

        /// <summary>
        /// Linear search with ordinal string equality; returns null for any prefab not in All.
        /// </summary>
        internal static Species Find(string prefab)
        {
            foreach (Species species in All)
                if (species.Prefab == prefab) return species;
            return null;
        }

        /// <summary>
        /// Runs from SetupPatch on each ZNetScene.Awake. The per-world sets and the pending press
        /// are cleared before the Enabled check, so a reloaded world never keeps references from
        /// the last one. The wild Boar's Tameable and Procreation are used as templates for the
        /// values that new components copy.
        /// </summary>
        private static void Setup(ZNetScene scene)
        {
            Sleepers.Clear();
            FarmTamed.Clear();
            FarmTags.Clear();
            _pressed = null;
            if (!Enabled) return;
            GameObject wild = scene.GetPrefab("Boar");
            Tameable model = wild != null ? wild.GetComponent<Tameable>() : null;
            Procreation breedModel = wild != null ? wild.GetComponent<Procreation>() : null;
            int made = 0;
            foreach (Species species in All)
            {
                GameObject prefab = scene.GetPrefab(species.Prefab);
                // A species whose prefab is missing or has no Character is skipped with a warning;
                // the other kinds still get set up.
                if (prefab == null || prefab.GetComponent<Character>() == null)
                {
                    Shared.Log.LogWarning("QUAVETO: Beastmaster: no creature " + species.Prefab + ".");
                    continue;
                }
                // The BeastTag component is added once per prefab, so every spawned instance
                // carries it and registers in BeastTag.Live.
                if (prefab.GetComponent<BeastTag>() == null) prefab.AddComponent<BeastTag>();
                Tameable tameable = prefab.GetComponent<Tameable>();
                if (tameable == null)
                {
                    // A kind with no Tameable of its own gets one that copies the boar's fed
                    // duration and effects, or 600 s when there is no boar. made counts these
                    // kinds for the summary log.
                    tameable = prefab.AddComponent<Tameable>();
                    tameable.m_fedDuration = model != null ? model.m_fedDuration : 600f;
                    if (model != null)
                    {
                        tameable.m_tamedEffect = model.m_tamedEffect;
                        tameable.m_sootheEffect = model.m_sootheEffect;
                        tameable.m_petEffect = model.m_petEffect;
                    }
                    made++;
                }
                // The taming time is overwritten for every listed kind, the game's own kinds
                // included, so TamingMinutes replaces their times.
                tameable.m_tamingTime = TamingSeconds;
                // a combat beast follows and stays on E, like a wolf
                if (species.Combat && (_combatFollow == null || _combatFollow.Value)) tameable.m_commandable = true;
                Procreation breeding;
                // Only a non-vanilla kind with no Procreation gets one. It copies the boar's
                // numbers, or the fallbacks shown, and breeds copies of its own prefab.
                if (!species.Vanilla && prefab.GetComponent<Procreation>() == null)
                {
                    Procreation proc = prefab.AddComponent<Procreation>();
                    proc.m_updateInterval = breedModel != null ? breedModel.m_updateInterval : 30f;
                    proc.m_totalCheckRange = breedModel != null ? breedModel.m_totalCheckRange : 10f;
                    proc.m_partnerCheckRange = breedModel != null ? breedModel.m_partnerCheckRange : 3f;
                    proc.m_pregnancyChance = breedModel != null ? breedModel.m_pregnancyChance : 0.33f;
                    proc.m_pregnancyDuration = breedModel != null ? breedModel.m_pregnancyDuration : 60f;
                    proc.m_requiredLovePoints = breedModel != null ? breedModel.m_requiredLovePoints : 3;
                    proc.m_spawnOffset = breedModel != null ? breedModel.m_spawnOffset : 1f;
                    if (breedModel != null)
                    {
                        proc.m_birthEffects = breedModel.m_birthEffects;
                        proc.m_loveEffects = breedModel.m_loveEffects;
                    }
                    proc.m_offspring = prefab;
                }
                breeding = prefab.GetComponent<Procreation>();
                // The nearby breeding limit is set only on non-vanilla kinds, clamped to 1..50;
                // the game's kinds keep their own limits.
                if (!species.Vanilla && breeding != null) breeding.m_maxCreatures = Mathf.Clamp(_breedNearby?.Value ?? 5, 1, 50);
                // edible items: a wild one is tamed by one of them, a tamed one eats them
                MonsterAI monsterAI = prefab.GetComponent<MonsterAI>();
                // Only kinds with a Food entry get a new consume list. Names that do not resolve
                // to an ItemDrop are dropped, and if none resolve the prefab keeps the list it
                // had.
                if (monsterAI != null && species.Food != null)
                {
                    List<ItemDrop> foods = new List<ItemDrop>();
                    foreach (string name in FoodOf(species))
                    {
                        ItemDrop food = scene.GetPrefab(name)?.GetComponent<ItemDrop>();
                        if (food != null) foods.Add(food);
                    }
                    if (foods.Count > 0) monsterAI.m_consumeItems = foods;
                }
            }
            if (made > 0) Shared.Log.LogInfo("QUAVETO: Beastmaster: " + made + " species made tameable.");
            // Spirit prefabs get a BeastTag only, with no Tameable or food, so the tick and the
            // patches can see them.
            foreach (string prefab in WildHunt.SpiritPrefabs())
            {
                GameObject spirit = scene.GetPrefab(prefab);
                if (spirit != null && spirit.GetComponent<Character>() != null && spirit.GetComponent<BeastTag>() == null)
                    spirit.AddComponent<BeastTag>();
            }
        }

        // time to tame a wild beast, from the config's minutes
        internal static float TamingSeconds
        {
            // Minutes are clamped to 0.5..240 and converted to seconds. Example: 33 minutes gives
            // 1980 s, and the range is 30 to 14400 s.
            get { return Mathf.Clamp(_tamingMinutes?.Value ?? 33f, 0.5f, 240f) * 60f; }
        }

        /// <summary>
        /// Hooked to TamingMinutes.SettingChanged. It updates the prefabs so later spawns get the
        /// new time, and every live tagged beast so the change takes effect without a reload.
        /// </summary>
        private static void ApplyTamingTime()
        {
            float seconds = TamingSeconds;
            foreach (Species species in All)
            {
                Tameable prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(species.Prefab)?.GetComponent<Tameable>() : null;
                if (prefab != null) prefab.m_tamingTime = seconds;
            }
            foreach (BeastTag tag in BeastTag.Live)
                if (tag != null && tag.Tameable != null) tag.Tameable.m_tamingTime = seconds;
        }

        /// <summary>
        /// Returns the species' cached name set; callers share it and must not change it. A null
        /// config value falls back to DefaultFood and then to empty text, which gives an empty set.
        /// Example: "Barley, , Flax" gives {Barley, Flax}, because empty items are dropped.
        /// </summary>
        internal static HashSet<string> FoodOf(Species species)
        {
            string value = species.Food?.Value ?? species.DefaultFood ?? string.Empty;
            if (species.FoodParsed != value)
            {
                species.FoodNames.Clear();
                foreach (string item in value.Split(','))
                {
                    string name = item.Trim();
                    if (name.Length > 0) species.FoodNames.Add(name);
                }
                species.FoodParsed = value;
            }
            return species.FoodNames;
        }

        /// <summary>
        /// Matches by the item's drop prefab name, so an item that has lost its drop prefab never
        /// counts as food. A kind with no bound Food entry has no food here.
        /// </summary>
        private static bool IsFood(Species species, ItemDrop.ItemData item)
        {
            return species != null && species.Food != null && item?.m_dropPrefab != null &&
                   FoodOf(species).Contains(item.m_dropPrefab.name);
        }

        internal static BeastTag TagOf(Character character)
        {
            return character == null ? null : character.GetComponent<BeastTag>();
        }

        internal static ZDO ZdoOf(Character character)
        {
            // Reads m_nview through the field reference when that could be bound, and falls back
            // to GetComponent otherwise. An invalid view yields null, so callers treat the
            // creature as having no ZDO.
            ZNetView view = character == null ? null : CharacterViewRef != null ? CharacterViewRef(character) :
                character.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        internal static bool IsBeast(Character character)
        {
            ZDO zdo = ZdoOf(character);
            return zdo != null && zdo.GetInt(BeastKey, 0) == 1;
        }

        internal static bool IsBeast(ZDO zdo)
        {
            return zdo != null && zdo.GetInt(BeastKey, 0) == 1;
        }

        internal static long OwnerOf(Character character)
        {
            // 0 means no owner was recorded, or there is no ZDO; IsMine counts 0 as belonging to
            // anyone.
            return ZdoOf(character)?.GetLong(OwnerKey, 0) ?? 0;
        }

        internal static bool IsSummoned(Character character)
        {
            BeastTag tag = TagOf(character);
            return tag != null && tag.Summoned;
        }

        // health multiplier of a Beastmaster's beast above the tamed star cap
        internal static float HealthStars(Character character, float preset)
        {
            // GetLevel is 1 for no stars, so one is taken off to count stars.
            int stars = character != null ? character.GetLevel() - 1 : 0;
            // Stars at or below the tamed cap keep the preset's multiplier. Because the cap is at
            // least 0, a null character (0 stars) returns before IsTamed is called. Example: cap
            // 5, 8 stars, HealthPerStarAboveCap 1.4 gives HealthMultiplier at level 6 plus 1.4 ×
            // 3.
            int cap = Mathf.Clamp(StarTiers.TamedMaxStars?.Value ?? 5, 0, 15);
            if (stars <= cap || !character.IsTamed() || !IsBeast(character)) return preset;
            return StarTiers.HealthMultiplier(false, cap + 1) + Mathf.Max(0f, _healthAbove?.Value ?? 1.4f) * (stars - cap);
        }

        /// <summary>
        /// Same rule as HealthStars for damage, with a 0.15 fallback per star above the cap.
        /// </summary>
        internal static float DamageStars(Character character, float preset)
        {
            int stars = character != null ? character.GetLevel() - 1 : 0;
            int cap = Mathf.Clamp(StarTiers.TamedMaxStars?.Value ?? 5, 0, 15);
            if (stars <= cap || !character.IsTamed() || !IsBeast(character)) return preset;
            return StarTiers.DamageFactor(false, cap + 1) + Mathf.Max(0f, _damageAbove?.Value ?? 0.15f) * (stars - cap);
        }

        // the same multipliers for a raw level, before the beast exists
        internal static float HealthStarsAt(int level)
        {
            // With star scaling off, the level itself is the multiplier: level 3 gives 3, and
            // level 0 or below gives 1. With it on, levels within the cap use StarTiers directly
            // and the rest follow the same formula as HealthStars.
            if (!Plugin.StarsEnabled()) return Mathf.Max(1, level);
            int stars = Mathf.Max(0, level - 1);
            int cap = Mathf.Clamp(StarTiers.TamedMaxStars?.Value ?? 5, 0, 15);
            return stars <= cap
                ? StarTiers.HealthMultiplier(false, level)
                : StarTiers.HealthMultiplier(false, cap + 1) + Mathf.Max(0f, _healthAbove?.Value ?? 1.4f) * (stars - cap);
        }

        internal static float DamageStarsAt(int level)
        {
            // With star scaling off, each star adds 0.5: level 3 gives 2.0. With it on, the same
            // cap split as DamageStars applies.
            if (!Plugin.StarsEnabled()) return 1f + Mathf.Max(0, level - 1) * 0.5f;
            int stars = Mathf.Max(0, level - 1);
            int cap = Mathf.Clamp(StarTiers.TamedMaxStars?.Value ?? 5, 0, 15);
            return stars <= cap
                ? StarTiers.DamageFactor(false, level)
                : StarTiers.DamageFactor(false, cap + 1) + Mathf.Max(0f, _damageAbove?.Value ?? 0.15f) * (stars - cap);
        }

        // Taming skill experience per hit of one's own beast
        internal static float HitGain { get { return Mathf.Max(0f, _hitGain?.Value ?? 0.5f); } }

        /// <summary>
        /// Hit type value that marks a Sleep Arrow hit. ArrowPatch and SleepPatch recognise the hit
        /// only by this value.
        /// </summary>
        internal const HitData.HitType SleepTag = (HitData.HitType)217;

        /// <summary>
        /// True only for a tamed creature whose Tameable has no positive unsummon distance and
        /// whose ZDO has no summon epoch; a missing ZDO also counts as having none.
        /// </summary>
        internal static bool KeepsWild(Character character)
        {
            if (character == null || !character.IsTamed()) return false;
            Tameable tameable = character.GetComponent<Tameable>();
            if (tameable != null && tameable.m_unsummonDistance > 0f) return false;
            ZDO zdo = ZdoOf(character);
            return zdo == null || zdo.GetInt(SummonEpochKey, 0) == 0;
        }

        internal static bool Boosted(Character character)
        {
            return character != null && character.IsTamed() && TagOf(character) != null;
        }

        internal static float TamerHel(Character character)
        {
            // Reads the tamer's value copied onto the beast by UpdateBoost, floored at 0.
            return Mathf.Max(0f, ZdoOf(character)?.GetFloat(TamerHelKey, 0f) ?? 0f);
        }

        /// <summary>
        /// Re-runs the game's max-health setup through the bound delegate, which is skipped when it
        /// could not be bound, then sets health to the new maximum. Players and dead creatures are
        /// left alone.
        /// </summary>
        internal static void FullHealth(Character character)
        {
            if (character == null || character.IsPlayer() || character.IsDead()) return;
            SetupMaxHealthMethod?.Invoke(character);
            character.SetHealth(character.GetMaxHealth());
        }

        /// <summary>
        /// Keeps the health share across a max-health change. Example: 500 of 1000 is 50%; if the
        /// new max is 1200, health becomes 600. The share is clamped so it never exceeds full.
        /// </summary>
        internal static void ResetMaxHealth(Character character)
        {
            if (character == null || character.IsPlayer() || character.IsDead()) return;
            float share = character.GetHealthPercentage();
            SetupMaxHealthMethod?.Invoke(character);
            character.SetHealth(character.GetMaxHealth() * Mathf.Clamp01(share));
        }

        /// <summary>
        /// The boost percent stored by UpdateBoost becomes a multiplier: 25 gives 1.25. Anything
        /// not tamed and tagged gets 1.
        /// </summary>
        internal static float BoostFactor(Character character)
        {
            if (character == null || !character.IsTamed() || TagOf(character) == null) return 1f;
            ZDO zdo = ZdoOf(character);
            if (zdo == null) return 1f;
            return 1f + Mathf.Max(0f, zdo.GetFloat(BoostKey, 0f)) / 100f;
        }

        internal static float SummonShare(Character character, bool health)
        {
            if (character == null || !character.IsTamed() || TagOf(character) == null) return 1f;
            ZDO zdo = ZdoOf(character);
            if (zdo == null) return 1f;
            // A missing key reads as 1. The result is clamped to 0.01..100, so a stored 0 still
            // leaves 1% rather than nothing.
            return Mathf.Clamp(zdo.GetFloat(health ? SummonHealthKey : SummonDamageKey, 1f), 0.01f, 100f);
        }

        /// <summary>
        /// Called each tick for the local player. Only the owner of the player's ZDO writes, and a
        /// value is written only when it moved by more than 0.001, so the same number is not
        /// rewritten every second. UpdateBoost later copies these values onto that player's beasts.
        /// </summary>
        private static void PublishTamer(Player player)
        {
            ZDO zdo = player != null ? ZdoOf(player) : null;
            if (zdo == null || !zdo.IsOwner()) return;
            float hand = Levels.Enabled ? Mathf.Max(0f, Levels.Value("h1")) : 0f;
            if (Mathf.Abs(zdo.GetFloat(PlayerColdHandKey, 0f) - hand) > 0.001f) zdo.Set(PlayerColdHandKey, hand);
            float hel = Levels.Enabled ? Mathf.Max(0f, Levels.Value("h3")) : 0f;
            if (Mathf.Abs(zdo.GetFloat(PlayerHelKey, 0f) - hel) > 0.001f) zdo.Set(PlayerHelKey, hel);
            BeastmasterTalents.Publish(player, zdo);
        }

        /// <summary>
        /// Walks the live list backwards and skips tags whose view is invalid or whose creature is
        /// dead. Size is updated on every machine, while healing, waking, grazing and boost run
        /// only where this machine owns the beast's ZDO.
        /// </summary>
        private static void Tick()
        {
            long now = Chieftains.NowMs;
            Sleepers.Clear();
            FarmTamed.Clear();
            FarmTags.Clear();
            for (int i = BeastTag.Live.Count - 1; i >= 0; i--)
            {
                BeastTag tag = BeastTag.Live[i];
                if (tag == null || tag.View == null || !tag.View.IsValid() || tag.Character == null || tag.Character.IsDead()) continue;
                ZDO zdo = tag.View.GetZDO();
                bool owns = tag.View.IsOwner();
                bool tamed = tag.Character.IsTamed();
                tag.UpdateSize(tamed);
                // Refill runs only on the owner, because health changes made elsewhere would be
                // overwritten by the owner's state.
                if (owns) Refill(tag, tamed);
                long sleepEnd = zdo.GetLong(SleepEndKey, 0);
                // A tamed beast can still carry a sleep end from before it was tamed. The owner
                // clears it so the beast is never treated as asleep.
                if (sleepEnd > 0 && tamed && owns)
                {
                    ClearSleep(zdo);
                    sleepEnd = 0;
                }
                // Only a wild beast can sleep. A non-owner derives the flag from the synced key,
                // which keeps Sleepers the same on every machine.
                tag.Sleeping = sleepEnd > 0 && !tamed;
                // The owner resets any calm end it finds, so that key never stays set past one
                // tick.
                if (owns && zdo.GetLong(CalmEndKey, 0) > 0) zdo.Set(CalmEndKey, 0L);
                if (tag.Sleeping)
                {
                    if (tag.AI != null) Sleepers.Add(tag.AI);
                    if (owns)
                    {
                        // The owner ends a sleep once its time has passed; otherwise it replays
                        // the soothed effect at most every 3 s while the beast sleeps.
                        if (now >= sleepEnd)
                        {
                            FinishSleep(tag, zdo);
                        }
                        else if (Time.time >= tag.NextSoothe)
                        {
                            tag.NextSoothe = Time.time + 3f;
                            AbilityFx.Play(tag.Character.GetCenterPoint(), Quaternion.identity, new[] { "vfx_creature_soothed" });
                        }
                    }
                }
                else if (tamed)
                {
                    // A summoned beast is handed to BeastPack.Watch; when that returns true, the
                    // beast gets no farm or boost work this tick.
                    if (tag.Summoned && owns && BeastPack.Watch(tag, zdo)) continue;
                    if (tag.Species != null && tag.Species.Role == Role.Farm && tag.AI != null)
                    {
                        FarmTamed.Add(tag.AI);
                        FarmTags[tag.AI] = tag;
                        // The follow target is resolved from the player name stored in the ZDO on
                        // every tick, so a command from any machine reaches the AI within a
                        // second.
                        tag.Follow = Shared.FindPlayer(zdo.GetString(ZDOVars.s_follow, ""));
                        if (owns) Graze(tag);
                    }
                    if (owns) UpdateBoost(tag, zdo);
                }
            }
            // BeastPack's own tick runs after the loop has rebuilt the sets.
            BeastPack.Tick(now);
        }

        // a freshly tamed beast starts at full health unless alerted; a fed one heals over time
        private static void Refill(BeastTag tag, bool tamed)
        {
            // The first tick that sees the beast tamed on this machine sets Refilled and tops it
            // to full health unless its AI is alerted. The flag lives on the component, so a beast
            // loaded anew gets the top-up again. Otherwise, during a feeding window it heals a
            // share each tick.
            Character character = tag.Character;
            float max = character.GetMaxHealth();
            if (tamed && !tag.Refilled)
            {
                tag.Refilled = true;
                if (tag.AI == null || !tag.AI.IsAlerted())
                {
                    character.SetHealth(max);
                    return;
                }
            }
            if (tag.FeedHealUntil > Time.time && character.GetHealth() < max)
            {
                float seconds = Mathf.Clamp(_feedHealSeconds?.Value ?? 5f, 1f, 60f);
                // The tick is 1 s, so each call heals max × percent / seconds. Example: max 600,
                // 100%, 5 s gives 120 per tick, for the full 600 over the window.
                character.Heal(max * Mathf.Clamp(_feedHeal?.Value ?? 100f, 0f, 100f) / 100f / seconds, false);
            }
        }

        /// <summary>
        /// Opens the feed-heal window that Refill reads. With FeedHealPercent at 0 no window opens.
        /// </summary>
        private static void Ate(BeastTag tag)
        {
            if (tag != null && (_feedHeal?.Value ?? 100f) > 0f)
                tag.FeedHealUntil = Time.time + Mathf.Clamp(_feedHealSeconds?.Value ?? 5f, 1f, 60f);
        }

        // copies the tamer's published numbers onto his beast and refreshes its health boost
        private static void UpdateBoost(BeastTag tag, ZDO zdo)
        {
            // Sums the beast's boost percent: its stored summon boost, the owner's aura while the
            // owner is alive and within AmuletBonus.TamedRadius, the tamer's cold-hand value, and
            // for non-summoned beasts the talent taming boost. The owner's numbers are copied onto
            // the beast while the owner is loaded, so the beast keeps the last values when the
            // owner is away.
            float boost = Mathf.Max(0f, zdo.GetFloat(SummonBoostKey, 0f));
            long ownerId = zdo.GetLong(OwnerKey, 0);
            Player owner = ownerId != 0 ? PlayerById(ownerId) : null;
            ZDO ownerZdo = owner != null ? ZdoOf(owner) : null;
            if (ownerZdo != null)
            {
                float hand = Mathf.Max(0f, ownerZdo.GetFloat(PlayerColdHandKey, 0f));
                float hel = Mathf.Max(0f, ownerZdo.GetFloat(PlayerHelKey, 0f));
                if (Mathf.Abs(zdo.GetFloat(TamerColdHandKey, 0f) - hand) > 0.001f) zdo.Set(TamerColdHandKey, hand);
                if (Mathf.Abs(zdo.GetFloat(TamerHelKey, 0f) - hel) > 0.001f) zdo.Set(TamerHelKey, hel);
                BeastmasterTalents.Copy(zdo, ownerZdo);
                if (!owner.IsDead() && Vector3.Distance(owner.transform.position, tag.transform.position) <= AmuletBonus.TamedRadius)
                    boost += Mathf.Max(0f, ownerZdo.GetFloat(PlayerAuraKey, 0f));
            }
            boost += Mathf.Max(0f, zdo.GetFloat(TamerColdHandKey, 0f));
            if (!tag.Summoned) boost += BeastmasterTalents.TamingBoost(zdo);
            // Called on every owner tick even when the owner is not loaded; owner and ownerZdo are
            // then null.
            BeastmasterTalents.BeastTick(tag, zdo, owner, ownerZdo);
            // Any change under 0.01 is ignored, so max health is rebuilt only when the boost
            // really moves; ResetMaxHealth then keeps the health share.
            if (Mathf.Abs(zdo.GetFloat(BoostKey, 0f) - boost) < 0.01f) return;
            zdo.Set(BoostKey, boost);
            ResetMaxHealth(tag.Character);
        }

        /// <summary>
        /// Linear scan over the loaded players; id 0 or a player who is not loaded gives null.
        /// </summary>
        internal static Player PlayerById(long id)
        {
            if (id == 0) return null;
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && player.GetPlayerID() == id) return player;
            return null;
        }

        /// <summary>
        /// Binds every Beastmaster entry; the order counter sets the listing order. Must run before
        /// a world loads, since Setup and the patches read these entries and the skill id.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            int order = 1;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: When true: the bear becomes tameable by feeding (it gets taming and breeding of its own) " +
                "besides the boar, the wolf, the lox, the asksvin and the moose, and the Beastmaster's " +
                "Tranquilizer holds beasts still and speeds their taming; tamed combat beasts follow on E " +
                "like wolves, and FollowAllKey calls all of one's own tamed beasts around (any class). False: none of it " +
                "(the bear stays wild); applies when a world loads. The server value wins. " +
                "RU: Если true: медведь приручается кормлением (у него появляются своё приручение и " +
                "размножение) вдобавок к кабану, волку, локсу, асквину и лосю, а Транквилизатор Повелителя " +
                "зверей останавливает зверей и ускоряет их приручение; прирученные боевые звери ходят за " +
                "игроком по E, как волки, а клавиша FollowAllKey зовёт всех своих прирученных вокруг (любой " +
                "класс). False — ничего этого нет (медведь остаётся диким); действует при загрузке мира. " +
                "Решает сервер.", synced: true, order: order++);
            _maxStars = ConfigCategories.BindConfig(config, Section, "MaxStars", 15,
                "EN: Most stars of a Beastmaster's beast (tamed by a Beastmaster wearing his " +
                "amulet, its offspring, its essence's summons): 15 = purple 5. [Difficulty] TamedMaxStars does not cut them; " +
                "it still cuts every other tamed creature. RU: Наибольшее число звёзд у зверя Повелителя " +
                "(приручён Повелителем в амулете, его потомство, призванные из его сущностей): 15 = фиолетовая 5. " +
                "[Difficulty] TamedMaxStars их не режет; остальных прирученных по-прежнему режет.", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<int>(0, 15));
            _healthAbove = ConfigCategories.BindConfig(config, Section, "HealthPerStarAboveCap", 1.4f,
                "EN: A Beastmaster's beast with more stars than [Difficulty] TamedMaxStars: health added for each " +
                "star above it, as a multiple of the base (the stars up to it count as the preset's " +
                "HealthPerStar). Half the author's 2.8 by default: a 15-star lox stays well below its biome's boss. RU: " +
                "Зверь Повелителя со звёздами сверх [Difficulty] TamedMaxStars: прибавка здоровья за каждую " +
                "звезду сверх него, в долях базового (звёзды до него считаются по HealthPerStar пресета). " +
                "По умолчанию половина от 2,8 автора: 15-звёздный локс заметно слабее босса своего биома.", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<float>(0f, 10f));
            _damageAbove = ConfigCategories.BindConfig(config, Section, "DamagePerStarAboveCap", 0.15f,
                "EN: The same for damage: added for each star above [Difficulty] TamedMaxStars, as a multiple of " +
                "the base. RU: То же для урона: прибавка за каждую звезду сверх [Difficulty] TamedMaxStars, в долях базового.", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<float>(0f, 5f));
            _combatFollow = ConfigCategories.BindConfig(config, Section, "CombatFollow", true,
                "EN: When true, tamed boars, lox, asksvins, moose and bears follow and stay on E like vanilla " +
                "wolves (they only take a pat in vanilla). Applies when a world loads. RU: Если true, " +
                "прирученные кабаны, локсы, асквины, лоси и медведи следуют и стоят по E, как ванильные " +
                "волки (в ванилле их можно только погладить). Действует при загрузке мира.", synced: true, order: order++);
            _followAllKey = ConfigCategories.BindConfig(config, Section, "FollowAllKey", KeyCode.G,
                "EN: Key that calls all of your own tamed beasts within FollowAllRadius to follow you; pressed " +
                "again, they all stay. Works for any class. Each player's own setting. RU: Клавиша, по которой все " +
                "свои прирученные в радиусе FollowAllRadius идут за вами; повторное нажатие — все стоят. " +
                "Работает для любого класса. Своя у каждого игрока.", synced: false, order: order++);
            _followAllRadius = ConfigCategories.BindConfig(config, Section, "FollowAllRadius", 20f,
                "EN: Radius of FollowAllKey in meters. RU: Радиус действия FollowAllKey в метрах.", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<float>(1f, 100f));
            _holdSeconds = ConfigCategories.BindConfig(config, Section, "HoldSeconds", 1f,
                "EN: Seconds E is held on your own tamed combat beast to take its essence (the Beastmaster's " +
                "Call of the Pack); a shorter press makes it follow or stay. Each player's own setting. RU: Сколько секунд " +
                "удерживать E на своём прирученном боевом звере, чтобы забрать его сущность (Зов стаи " +
                "Повелителя); короткое нажатие — следовать или стоять. Своя у каждого игрока.", synced: false, order: order++,
                acceptableValues: new AcceptableValueRange<float>(0.3f, 5f));
            _farmCap = ConfigCategories.BindConfig(config, Section, "FarmCap", 20,
                "EN: Deer, hares and bears stop breeding while this many tamed beasts (any kind) are within " +
                "FarmCapRadius. Each species also keeps the game's own limit of its kind nearby (BreedMaxNearby). RU: Олени, зайцы " +
                "и медведи перестают размножаться, пока в радиусе FarmCapRadius столько прирученных " +
                "зверей (любых). У каждого вида есть и игровой предел своих рядом (BreedMaxNearby).", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<int>(1, 200));
            _farmCapRadius = ConfigCategories.BindConfig(config, Section, "FarmCapRadius", 30f,
                "EN: Radius of FarmCap in meters. RU: Радиус FarmCap в метрах.", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<float>(5f, 100f));
            _breedNearby = ConfigCategories.BindConfig(config, Section, "BreedMaxNearby", 5,
                "EN: The game's breeding limit for the new species (deer, hare, bear): no breeding while this " +
                "many of the kind are within 10 m (the boar's own number). Applies when a world loads. RU: Игровой предел " +
                "размножения новых видов (олень, заяц, медведь): нет размножения, пока столько зверей " +
                "этого вида в 10 м (как у кабана). Действует при загрузке мира.", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<int>(1, 50));
            _tameGain = ConfigCategories.BindConfig(config, Section, "TameSkillGain", 250f,
                "EN: Taming skill experience for every beast you tame (by the Sleep Arrow or by feeding), times " +
                "the world's skill gain like every skill. The game gives at most one level per gain: with " +
                "250 a level for every tamed beast up to about level 60, then two; about 140 tamed beasts " +
                "from 0 to 100 (your beasts' hits add a little). RU: Опыт навыка «Приручение» за каждого " +
                "прирученного вами зверя (Сонной стрелой или кормлением), умножается на скорость роста " +
                "навыков мира, как у всех навыков. Игра даёт не больше уровня за раз: при 250 — уровень " +
                "за каждого зверя примерно до 60-го, дальше за двух; от 0 до 100 — около 140 прирученных " +
                "зверей (удары ваших зверей немного добавляют).", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<float>(0f, 5000f));
            _hitGain = ConfigCategories.BindConfig(config, Section, "BeastHitSkillGain", 0.5f,
                "EN: Taming skill experience for every hit of your own tamed or summoned beasts (while your " +
                "machine runs them). RU: Опыт навыка «Приручение» за каждый удар ваших прирученных и призванных " +
                "зверей (пока их ведёт ваша машина).", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<float>(0f, 50f));
            _tamingMinutes = ConfigCategories.BindConfig(config, Section, "TamingMinutes", 33f,
                "EN: Minutes of being fed (not hungry) a wild beast needs to be tamed, for every " +
                "kind (the game's own times are replaced): the boar, the wolf, the lox, the asksvin, the " +
                "moose and the bear. The Taming skill of the fastest player within 60 m cuts it, up to " +
                "half at 100; the Beastmaster's Shepherd and a fresh Tranquilizer hit cut it more. RU: Сколько " +
                "минут сытости нужно дикому зверю до приручения, для всех видов (игровое время " +
                "заменяется): кабан, волк, локс, асквин, лось и медведь. Навык «Приручение» самого " +
                "быстрого игрока в 60 м сокращает его, на 100 — вдвое; Пастух Повелителя и свежее " +
                "попадание Транквилизатора — ещё.", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<float>(0.5f, 240f));
            Shared.ForceOnce(_tamingMinutes, 33f, "2.0.67");
            // Changing TamingMinutes is applied at once to prefabs and live beasts, unlike the
            // settings marked as applying on world load.
            _tamingMinutes.SettingChanged += (_, __) => ApplyTamingTime();
            _newNeedBeastmaster = ConfigCategories.BindConfig(config, Section, "NewKindsNeedBeastmaster", true,
                "EN: When true, the bear (a kind the game does not tame) grows tame only while a Beastmaster " +
                "wearing his amulet is within 60 m; the others are tamed by anyone. RU: Если true, медведь (вид, " +
                "которого игра не приручает) приручается, только пока в 60 м есть Повелитель зверей в " +
                "амулете; остальных приручает любой.", synced: true, order: order++);
            _skillPet = ConfigCategories.BindConfig(config, Section, "TamingSkillPetPercent", 0.2f,
                "EN: Percent more health and damage of your tamed beasts for every level of your Taming skill " +
                "(0.2: +20% at 100). Only the tamer's skill counts, kept on the beast while he is away. RU: На сколько " +
                "процентов больше здоровья и урона у ваших прирученных зверей за каждый уровень вашего " +
                "навыка «Приручение» (0,2 — +20% на 100). Считается только навык того, кто приручил; " +
                "пока его нет рядом, зверь хранит последнее значение.", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<float>(0f, 5f));
            _tamedMaxHealth = ConfigCategories.BindConfig(config, Section, "TamedMaxHealth", 20000f,
                "EN: Most health of any tamed creature (every kind, the game's summons too, at any " +
                "stars); 0 = no ceiling. RU: Наибольшее здоровье любого прирученного существа (все виды, " +
                "призывы игры тоже, при любых звёздах); 0 — без потолка.", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<float>(0f, 1000000f));
            _feedHeal = ConfigCategories.BindConfig(config, Section, "FeedHealPercent", 100f,
                "EN: Percent of its health a beast (of the Beastmaster's kinds) heals over FeedHealSeconds " +
                "when it eats, from the ground or by hand; 0 = none. RU: Сколько процентов здоровья " +
                "восстанавливает зверь (из видов Повелителя) за FeedHealSeconds, когда ест — с земли или " +
                "с руки; 0 — нисколько.", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<float>(0f, 100f));
            _feedHealSeconds = ConfigCategories.BindConfig(config, Section, "FeedHealSeconds", 5f,
                "EN: Seconds the eating heal takes. RU: За сколько секунд идёт лечение едой.", synced: true, order: order++,
                acceptableValues: new AcceptableValueRange<float>(1f, 60f));
            _tamedSize = ConfigCategories.BindConfig(config, Section, "TamedSizePercent", "Bjorn: 40",
                 "EN: Size of a tamed beast in percent of a wild one of its kind, as Kind: percent pairs, " +
                "comma separated (Boar, Wolf, Lox, Asksvin, Moose, Bjorn, Deer, Hare, Seal); kinds not listed keep their size. " +
                "Its body and reach shrink with it; every machine sets it when the beast is tamed or loaded. " +
                "Call of the Pack's summons keep SummonScalePercent. RU: Размер прирученного зверя в " +
                "процентах от дикого его вида, парами Вид: проценты через запятую (Boar, Wolf, Lox, " +
                "Asksvin, Moose, Bjorn, Deer, Hare, Seal); виды не из списка сохраняют размер. Тело и " +
                "досягаемость уменьшаются вместе с ним; каждая машина ставит его, когда зверь приручен " +
                "или загружен. Призванные Зовом стаи — по SummonScalePercent.", synced: true, order: order++);
            Shared.Retune(_tamedSize, "Bjorn: 60");
            // A food entry under Beastmaster.Food is bound only for kinds with a DefaultFood,
            // which are Moose and Bjorn here.
            foreach (Species species in All)
            {
                if (species.DefaultFood == null) continue;
                species.Food = ConfigCategories.BindConfig(config, "Beastmaster.Food", species.Prefab,
                    species.DefaultFood,
                    "EN: Food of " + species.Prefab + " (item prefabs, comma separated): thrown to a wild " +
                    "one it tames it, a tamed one eats it off the ground (or by hand) and breeds. Unknown names " +
                    "are skipped. Applies when a world loads. RU: Корм вида " + species.Prefab + " (префабы " +
                    "предметов через запятую): брошенный дикому — приручает его, прирученный ест его с " +
                    "земли (или с руки) и размножается. Неизвестные имена пропускаются. Действует при " +
                    "загрузке мира.", synced: true, order: 1);
                if (species.Prefab == "Bjorn") Shared.Retune(species.Food, BearFoodBefore);
            }
            Shared.AddTexts(Texts);
            // The skill is registered through Jotunn's SkillManager. If that throws, Skill stays
            // None, and every skill gain and SkillFactor then yields nothing instead of failing.
            try
            {
                _skillConfig = new SkillConfig
                {
                    Identifier = SkillIdentifier,
                    Name = "$skill_quaveto_taming",
                    Description = "$skill_quaveto_taming_desc",
                    IncreaseStep = 1f
                };
                Skill = SkillManager.Instance.AddSkill(_skillConfig);
                // The skill name is also added under a key built from the skill type's number,
                // alongside the identifier-based key in Texts.
                Shared.AddText("skill_" + ((int)Skill).ToString(System.Globalization.CultureInfo.InvariantCulture), "Taming", "Приручение");
            }
            catch (Exception e)
            {
                Skill = Skills.SkillType.None;
                Shared.Log.LogError("QUAVETO: the Taming skill failed. " + e.Message);
            }
        }

        // the skill's icon, a wolf trophy, once the prefabs are loaded
        internal static void Register()
        {
            // Does nothing until the skill config exists and the prefab manager is ready, and does
            // nothing again once an icon is set, so repeated calls cost only these checks.
            if (_skillConfig == null || _skillConfig.Icon != null || PrefabManager.Instance == null) return;
            GameObject trophy = PrefabManager.Instance.GetPrefab("TrophyWolf");
            Sprite icon = trophy?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
            if (icon != null) _skillConfig.Icon = icon;
        }

        /// <summary>
        /// Reflection handles to private game members. Each can be null if the member is not found,
        /// so every use checks for null first.
        /// </summary>
        private readonly static AccessTools.FieldRef<AnimalAI, Character> AnimalTargetRef =
            Shared.FieldRef<AnimalAI, Character>("m_target");
        private readonly static AccessTools.FieldRef<AnimalAI, float> AnimalTimerRef =
            Shared.FieldRef<AnimalAI, float>("m_updateTargetTimer");
        private readonly static AccessTools.FieldRef<Character, ZNetView> CharacterViewRef =
            Shared.FieldRef<Character, ZNetView>("m_nview");
        private readonly static Action<BaseAI, GameObject, float> FollowMethod =
            Shared.BindMethod<Action<BaseAI, GameObject, float>>(AccessTools.Method(typeof(BaseAI),
                "Follow", new[] { typeof(GameObject), typeof(float) }));
        private readonly static Func<BaseAI, float, Vector3, float, bool, bool> MoveToMethod =
            Shared.BindMethod<Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI),
                "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
        private readonly static Func<Player, bool> TakeInput =
            Shared.BindMethod<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
        private readonly static Action<Character> SetupMaxHealthMethod =
            Shared.BindMethod<Action<Character>>(AccessTools.Method(typeof(Character), "SetupMaxHealth"));
        private readonly static List<Character> Around = new List<Character>();
        /// <summary>
        /// Fixed buffer for Graze's overlap query: past 64 colliders within 10 m, the extra items
        /// are not considered.
        /// </summary>
        private readonly static Collider[] ItemHits = new Collider[64];
        /// <summary>
        /// Localization entries as key, English and Russian, handed to Shared.AddTexts in Bind.
        /// </summary>
        private readonly static (string k, string en, string ru)[] Texts =
        {
            ("skill_" + SkillIdentifier.Replace('.', '_'), "Taming", "Приручение"),
            ("skill_quaveto_taming_desc",
                "Beasts near you grow tame faster, up to twice as fast at 100; at 99 a tamed beast gets " +
                "one more star; the beasts you tamed have more health and damage (+20% at 100). Grows by taming beasts and by your " +
                "beasts' blows.",
                "Звери рядом с вами приручаются быстрее, на 100 — вдвое; с 99 прирученный зверь получает " +
                "ещё звезду; у прирученных вами зверей больше здоровья и урона (+20% на 100). Растёт от приручения зверей и от ударов ваших зверей."),
            ("msg_quaveto_bm_untameable", "This creature cannot be tamed", "Это существо не приручить"),
            ("msg_quaveto_bm_asleep", "Already asleep", "Уже спит"),
            ("msg_quaveto_bm_woke", "{0} woke up", "{0}: очнулся"),
            ("msg_quaveto_bm_none", "None of your tamed beasts is near", "Рядом нет ваших прирученных зверей"),
            ("msg_quaveto_bm_followall", "{0} beasts follow you", "За вами идут зверей: {0}"),
            ("msg_quaveto_bm_stayall", "{0} beasts stay", "Остаются на месте зверей: {0}"),
            ("msg_quaveto_bm_fed", "{0} is fed", "{0}: сыт"),
            ("msg_quaveto_bm_noknife", "A summoned beast cannot be butchered", "Призванного зверя нельзя забить"),
            ("quaveto_bm_hover_sleep", "Asleep: {0}", "Спит: {0}"),
            ("quaveto_bm_hover_tranq", "Tranquilized: taming +{0}%, {1}", "Под транквилизатором: приручение +{0}%, {1}"),
            ("quaveto_bm_hover_owner", "Owner: {0}", "Хозяин: {0}"),
            ("quaveto_bm_hover_summon", "Summoned: Call of the Pack again calls it back",
                "Призван: повторный Зов стаи вернёт его в копилку"),
            ("quaveto_bm_hover_take", "[hold <color=yellow><b>E</b></color> {0} s] Take its essence",
                "[удерживать <color=yellow><b>E</b></color> {0} с] Забрать сущность"),
            ("quaveto_bm_hover_return", "[hold <color=yellow><b>E</b></color> {0} s] Back to the essence",
                "[удерживать <color=yellow><b>E</b></color> {0} с] Вернуть в сущность"),
            ("quaveto_bm_hover_farm", "[<color=yellow><b>E</b></color>] Follow / stay; feed it its food with the use key",
                "[<color=yellow><b>E</b></color>] Следовать / стоять; кормить — его кормом с панели")
        };

        /// <summary>
        /// Decides whether a Sleep Arrow may work on a creature. It refuses when the feature is
        /// off, the kind is not listed, or the creature is dead, tamed, a boss, chieftain, summon
        /// or copy, giving the untameable message. A beast already asleep gets its own message.
        /// </summary>
        internal static bool CanSleep(Character character, Player shooter, out string why)
        {
            why = null;
            BeastTag tag = TagOf(character);
            if (!Enabled || tag?.Species == null || character.IsDead() || character.IsTamed())
            { why = "$msg_quaveto_bm_untameable"; return false; }
            if (Plugin.IsBoss(character) || Chieftains.Is(character) || Bonecaller.Is(character) ||
                BossAbilities.IsSummon(character) || Affixes.IsCopy(character) || AffixSuffixes.IsNecroCopy(character))
            { why = "$msg_quaveto_bm_untameable"; return false; }
            if (tag.Sleeping) { why = "$msg_quaveto_bm_asleep"; return false; }
            return true;
        }

        /// <summary>
        /// Keys read from a player's ZDO. Stars feed FeedTamePatch, aura and the published values
        /// feed UpdateBoost, and tame speed and the tamer flag feed TameSpeedPatch.
        /// </summary>
        internal static readonly int PlayerStarsKey = "quaveto_bmStars".GetStableHashCode();
        internal static readonly int PlayerAuraKey = "quaveto_bmAura".GetStableHashCode();
        internal static readonly int PlayerColdHandKey = "quaveto_bmColdHand".GetStableHashCode();
        internal static readonly int PlayerHelKey = "quaveto_bmHel".GetStableHashCode();
        /// <summary>
        /// The Tamer keys live on the beast's ZDO and hold the owner's last published values, so
        /// they survive while the owner is away and pass to offspring in InheritPatch.
        /// </summary>
        internal static readonly int TamerColdHandKey = "quaveto_tamerColdHand".GetStableHashCode();
        internal static readonly int TamerHelKey = "quaveto_tamerHel".GetStableHashCode();
        internal static readonly int PlayerEpochKey = "quaveto_bmPackEpoch".GetStableHashCode();
        internal static readonly int PlayerTameSpeedKey = "quaveto_bmTameSpeed".GetStableHashCode();
        internal static readonly int PlayerTamerKey = "quaveto_bmTamer".GetStableHashCode();

        /// <summary>
        /// Zeroes all four sleep keys together, so no reader sees a sleep end without its shooter
        /// or stars.
        /// </summary>
        private static void ClearSleep(ZDO zdo)
        {
            zdo.Set(SleepEndKey, 0L);
            zdo.Set(SleepByKey, 0L);
            zdo.Set(SleepByNameKey, string.Empty);
            zdo.Set(SleepStarsKey, 0);
        }

        /// <summary>
        /// Also removes the AI from Sleepers at once, instead of waiting for the next tick's
        /// rebuild.
        /// </summary>
        private static void FinishSleep(BeastTag tag, ZDO zdo)
        {
            ClearSleep(zdo);
            tag.Sleeping = false;
            if (tag.AI != null) Sleepers.Remove(tag.AI);
        }

        // records the tamer and stars, tames if asked, and tells the tamer's machine
        private static void Tame(BeastTag tag, long by, string byName, int stars, bool doTame, bool announce)
        {
            // The owner is recorded only for a known player id. BeastKey is set when stars are
            // granted or when taming is asked for.
            ZDO zdo = tag.View.GetZDO();
            if (by != 0)
            {
                zdo.Set(OwnerKey, by);
                zdo.Set(OwnerNameKey, byName ?? string.Empty);
            }
            if (stars > 0 || doTame) zdo.Set(BeastKey, 1);
            if (doTame && !tag.Character.IsTamed())
            {
                // MonsterAI has its own tame path, which also stops day despawn and event status;
                // other AIs are tamed directly and given a patrol point where they stand.
                if (tag.Monster != null)
                {
                    tag.Monster.SetDespawnInDay(false);
                    tag.Monster.SetEventCreature(false);
                    tag.Monster.MakeTame();
                }
                else
                {
                    tag.Character.SetTamed(true);
                    tag.AI?.SetPatrolPoint();
                }
                AbilityFx.Play(tag.transform.position, tag.transform.rotation, new[] { "fx_creature_tamed" });
            }
            if (stars > 0)
            {
                // Adds stars on top of the current level, capped at MaxStars + 1, and never lowers
                // it. Example: level 3 plus 4 stars gives 7; with MaxStars 5 it gives 6.
                int level = Mathf.Clamp(tag.Character.GetLevel() + stars, 1, MaxStars + 1);
                Plugin.SetBeastLevel(tag.Character, Mathf.Max(level, tag.Character.GetLevel()));
            }
            // Broadcast to everyone; only the machine whose local player id matches reacts. -1
            // means no message but still a skill gain.
            if (by != 0 && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, TamedRpc, by, tag.Character.m_name,
                    announce ? tag.Character.GetLevel() - 1 : -1);
        }

        /// <summary>
        /// Handler for TamedRpc. It ignores calls meant for another player, shows the tamed message
        /// with stars when stars is 0 or more, and raises the Taming skill when the skill exists
        /// and the gain is positive.
        /// </summary>
        private static void OnTamed(long sender, long by, string name, int stars)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != by) return;
            if (stars >= 0)
            {
                string text = Abilities.Localize(name) + " " + Abilities.Localize("$hud_tamedone");
                player.Message(MessageHud.MessageType.Center, stars > 0 ? text + " (" + stars + "★)" : text);
            }
            float gain = Mathf.Max(0f, _tameGain?.Value ?? 150f);
            if (Skill != Skills.SkillType.None && gain > 0f) player.RaiseSkill(Skill, gain);
        }

        // a hungry farm beast picks the nearest of its foods lying within 10 m
        private static void Graze(BeastTag tag)
        {
            // Runs at most every 4 s and only while the beast is hungry. It picks the nearest
            // ItemDrop within 10 m whose item is this kind's food.
            if (tag.Tameable == null || Time.time < tag.NextGraze || !tag.Tameable.IsHungry()) return;
            tag.NextGraze = Time.time + 4f;
            if (_itemMask == 0) _itemMask = LayerMask.GetMask("item");
            ItemDrop best = null;
            float bestDistance = float.MaxValue;
            int count = Physics.OverlapSphereNonAlloc(tag.transform.position, 10f, ItemHits, _itemMask);
            for (int i = 0; i < count; i++)
            {
                Collider hit = ItemHits[i];
                // Items are found through the collider's attached rigidbody, so a collider with no
                // rigidbody is ignored.
                ItemDrop item = hit != null && hit.attachedRigidbody != null ? hit.attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (item == null || !IsFood(tag.Species, item.m_itemData)) continue;
                float distance = Vector3.Distance(item.transform.position, tag.transform.position);
                if (distance < bestDistance)
                {
                    best = item;
                    bestDistance = distance;
                }
            }
            // Set even when nothing is found, so a null clears a stale target and AnimalPatch goes
            // back to following.
            tag.GrazeOn = best;
        }

        /// <summary>
        /// Writes the current time into the game's last-feeding key, which makes the beast count as
        /// fed, then plays the soothe effect and starts the feed-heal window. Skipped when the view
        /// is invalid or there is no ZNet.
        /// </summary>
        private static void Fed(BeastTag tag)
        {
            if (tag.View == null || !tag.View.IsValid() || ZNet.instance == null) return;
            tag.View.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            tag.Tameable?.m_sootheEffect?.Create(tag.Character.GetCenterPoint(), Quaternion.identity);
            Ate(tag);
        }

        // a feeder chest took one of the beast's foods for it: the beast's owner marks it fed
        internal static void FeedFromChest(BeastTag tag) => Send(tag, CmdFed, string.Empty);

        // runs a command on the machine that owns the beast
        private static void Send(BeastTag tag, int command, string arg)
        {
            if (tag?.View == null || !tag.View.IsValid()) return;
            if (tag.View.IsOwner())
            {
                Apply(tag, command, arg);
                return;
            }
            long owner = tag.View.GetZDO().GetOwner();
            ZRoutedRpc.instance?.InvokeRoutedRPC(owner, CommandRpc, tag.View.GetZDO().m_uid, command, arg ?? string.Empty);
        }

        /// <summary>
        /// Ownership is checked again on arrival because it may change while the RPC travels; an
        /// instance that is not loaded here is ignored.
        /// </summary>
        private static void OnCommand(long sender, ZDOID id, int command, string arg)
        {
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            BeastTag tag = instance != null ? instance.GetComponent<BeastTag>() : null;
            if (tag?.View != null && tag.View.IsValid() && tag.View.IsOwner()) Apply(tag, command, arg);
        }

        /// <summary>
        /// Follow stores the player name in the game's follow key and drops the patrol point. Stay
        /// clears the name and sets a patrol point where the beast stands. Fed marks it fed.
        /// </summary>
        private static void Apply(BeastTag tag, int command, string arg)
        {
            ZDO zdo = tag.View.GetZDO();
            switch (command)
            {
                case CmdFollow:
                    zdo.Set(ZDOVars.s_follow, arg ?? string.Empty);
                    tag.AI?.ResetPatrolPoint();
                    tag.Follow = Shared.FindPlayer(arg);
                    break;
                case CmdStay:
                    zdo.Set(ZDOVars.s_follow, string.Empty);
                    tag.AI?.SetPatrolPoint();
                    tag.Follow = null;
                    break;
                case CmdFed:
                    Fed(tag);
                    break;
            }
        }

        /// <summary>
        /// Compares by player name, so players who share a name count as the same person.
        /// </summary>
        private static bool Follows(BeastTag tag, Player player)
        {
            string follow = tag.View != null && tag.View.IsValid() ? tag.View.GetZDO().GetString(ZDOVars.s_follow, "") : null;
            return !string.IsNullOrEmpty(follow) && follow == player.GetPlayerName();
        }

        // one tamed beast to this command: a farm one by its own command, a combat one by the game's command toggle
        private static void Order(BeastTag tag, Player player, bool follow, bool message)
        {
            bool isFollowing = Follows(tag, player);
            bool farm = tag.Species != null && tag.Species.Role == Role.Farm;
            // A combat beast that is not commandable is skipped entirely, message included.
            if (!farm && (tag.Tameable == null || !tag.Tameable.m_commandable)) return;
            if (farm)
            {
                // A farm beast gets a command only when its state differs from the one asked for,
                // so repeated orders send nothing.
                if (isFollowing != follow) Send(tag, follow ? CmdFollow : CmdStay, player.GetPlayerName());
            }
            else if (tag.Tameable != null && tag.Tameable.m_commandable)
            {
                string current = tag.View.GetZDO().GetString(ZDOVars.s_follow, "");
                if (follow && !isFollowing)
                {
                    // a beast following someone else is released first, then taken
                    if (!string.IsNullOrEmpty(current)) tag.Tameable.Command(player, false);
                    // Tameable.Command toggles following, so a beast that already follows this
                    // player gets no call when asked to follow.
                    tag.Tameable.Command(player, false);
                }
                else if (!follow && isFollowing) tag.Tameable.Command(player, false);
            }
            // FollowAll passes false and shows a single summary instead of one message per beast.
            if (message)
                player.Message(MessageHud.MessageType.Center, tag.Tameable.GetHoverName() + " " +
                    Abilities.Localize(follow ? "$hud_tamefollow" : "$hud_tamestay"));
        }

        /// <summary>
        /// A beast with no recorded owner counts as everyone's.
        /// </summary>
        private static bool IsMine(BeastTag tag, Player player)
        {
            long owner = tag.View.GetZDO().GetLong(OwnerKey, 0);
            return owner == 0 || owner == player.GetPlayerID();
        }

        /// <summary>
        /// Collects the caller's own tamed, non-summoned, commandable or farm beasts in range. If
        /// any of them is not following, all are told to follow; otherwise all are told to stay.
        /// Example: 3 beasts with 2 following gives follow all, and a second press gives stay all.
        /// </summary>
        private static void FollowAll(Player player)
        {
            Around.Clear();
            Character.GetCharactersInRange(player.transform.position, Mathf.Clamp(_followAllRadius?.Value ?? 20f, 1f, 100f), Around);
            List<BeastTag> mine = new List<BeastTag>();
            foreach (Character character in Around)
            {
                BeastTag tag = TagOf(character);
                if (tag == null || tag.Species == null || !character.IsTamed() || character.IsDead() || tag.Summoned ||
                    tag.View == null || !tag.View.IsValid() || !IsMine(tag, player)) continue;
                if (tag.Species.Role == Role.Farm || (tag.Tameable != null && tag.Tameable.m_commandable)) mine.Add(tag);
            }
            if (mine.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_bm_none"));
                return;
            }
            bool follow = mine.Exists(t => !Follows(t, player));
            foreach (BeastTag tag in mine) Order(tag, player, follow, false);
            player.Message(MessageHud.MessageType.Center, Abilities.Format(
                follow ? "$msg_quaveto_bm_followall" : "$msg_quaveto_bm_stayall", mine.Count));
        }

        // breeding chance and duration scaled by the tamer's breeding factor, from the prefab's base values
        private static void Shepherd(Procreation breed, ZDO zdo)
        {
            float factor = zdo != null ? BeastmasterTalents.BreedFactor(zdo) : 1f;
            Procreation prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Plugin.GetPrefabName(breed.gameObject))?.GetComponent<Procreation>()
                : null;
            if (prefab == null || prefab == breed) return;
            breed.m_pregnancyChance = Mathf.Clamp01(prefab.m_pregnancyChance * factor);
            breed.m_pregnancyDuration = prefab.m_pregnancyDuration / Mathf.Max(0.1f, factor);
        }

        /// <summary>
        /// Counts every tamed tagged beast in radius, this one included, and stops as soon as the
        /// cap is reached. Example: cap 20 returns true on the twentieth beast found.
        /// </summary>
        private static bool FarmFull(BeastTag tag)
        {
            int cap = Mathf.Max(1, _farmCap?.Value ?? 20);
            float radius = Mathf.Clamp(_farmCapRadius?.Value ?? 30f, 5f, 100f);
            Vector3 position = tag.transform.position;
            int count = 0;
            foreach (BeastTag other in BeastTag.Live)
            {
                if (other != null && other.Character != null && other.Character.IsTamed() &&
                    Vector3.Distance(other.transform.position, position) <= radius)
                {
                    if (++count >= cap) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Raises the local player's skill only when the attacker's recorded owner is that player,
        /// so each machine credits only its own player.
        /// </summary>
        internal static void BeastHit(Character attacker)
        {
            Player player = Player.m_localPlayer;
            float gain = Mathf.Max(0f, _hitGain?.Value ?? 0.5f);
            if (player != null && gain > 0f && Skill != Skills.SkillType.None && OwnerOf(attacker) == player.GetPlayerID())
                player.RaiseSkill(Skill, gain);
        }

        internal static int StarsFor(Player player)
        {
            return WildKinship.Instance == null ? 0 : WildKinship.Instance.StarsFor(player);
        }

        // Taming skill from 0 to 1 (0 when the skill is missing)
        internal static float SkillFactor(Player player)
        {
            return player == null || Skill == Skills.SkillType.None ? 0f : player.GetSkillFactor(Skill);
        }

        // seconds for hover texts, mm:ss from a minute on
        internal static string Clock(float seconds)
        {
            int whole = Mathf.CeilToInt(Mathf.Max(0f, seconds));
            return whole < 60 ? whole.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                (Shared.IsRussian() ? " с" : " s") : (whole / 60).ToString() + ":" +
                (whole % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SetupPatch
        {
            private static void Postfix(ZNetScene __instance)
            {
                // Errors are logged so a failed setup does not break the scene's Awake.
                try { Setup(__instance); }
                catch (Exception e) { Shared.Log.LogError("QUAVETO: Beastmaster taming setup failed. " + e); }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Update")]
        private static class TickPatch
        {
            private static void Postfix()
            {
                // Game time throttles the work to once per second, which is also the tick that
                // Refill's heal rate is based on.
                if (Time.time < _nextTick) return;
                _nextTick = Time.time + 1f;
                try { PublishTamer(Player.m_localPlayer); Tick(); }
                catch (Exception e) { Shared.Log.LogWarning("QUAVETO: Beastmaster tick failed: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
        private static class AtePatch
        {
            private static void Postfix(Tameable __instance)
            {
                // When the game's Tameable eats an item, the beast starts its feed-heal window;
                // when disabled, a null tag makes Ate do nothing.
                Ate(Enabled ? __instance.GetComponent<BeastTag>() : null);
            }
        }

        // keeps a tamed creature's health share when its maximum is set up again
        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        private static class KeepSharePatch
        {
            /// <summary>
            /// Records the health share before the game rebuilds max health, only for a tamed
            /// non-player on the ZDO's owner with a positive max. -1 means nothing to restore.
            /// </summary>
            private static void Prefix(Character __instance, out float __state)
            {
                __state = -1f;
                if (__instance == null || __instance.IsPlayer() || !__instance.IsTamed()) return;
                ZDO zdo = ZdoOf(__instance);
                float max = __instance.GetMaxHealth();
                if (zdo != null && zdo.IsOwner() && max > 0f)
                    __state = Mathf.Clamp01(__instance.GetHealth() / max);
            }

            /// <summary>
            /// Runs last, so other patches' changes to max health are already in. Health is set
            /// only when it is off by more than 0.5. Example: 300 of 600 is 0.5; a new max of 800
            /// restores 400. A share of 0 is skipped too.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance, float __state)
            {
                if (__state <= 0f || __instance.IsDead()) return;
                float restored = __instance.GetMaxHealth() * __state;
                if (Mathf.Abs(__instance.GetHealth() - restored) > 0.5f) __instance.SetHealth(restored);
            }
        }

        // the sleep arrow's hit: checked on the shooter's machine, stripped of damage
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class ArrowPatch
        {
            /// <summary>
            /// Acts only on the shooter's machine for Sleep Arrow hits, and runs first. A refused
            /// target loses the hit with a message. Otherwise the hit is emptied of damage, push,
            /// stagger, effects and radius, and carries the sleep seconds in m_skillLevel (5 when
            /// no SleepArrow exists) to the owner's RPC_Damage.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (hit == null || hit.m_hitType != SleepTag || Player.m_localPlayer == null ||
                    !ReferenceEquals(hit.GetAttacker(), (Character)Player.m_localPlayer)) return true;
                if (!CanSleep(__instance, Player.m_localPlayer, out string why))
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, Abilities.Localize(why));
                    return false;
                }
                SleepArrow arrow = SleepArrow.Instance;
                hit.m_damage = default;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_statusEffectHash = 0;
                hit.m_skillLevel = arrow != null ? arrow.SleepSeconds : 5f;
                hit.m_radius = 0f;
                return true;
            }
        }

        // on the beast's owner: a sleep hit puts it to sleep, any other hit wakes it
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class SleepPatch
        {
            /// <summary>
            /// Looks up the tag only for a sleep hit or while some beast sleeps, so ordinary combat
            /// skips the lookup. Off the owner, sleep hits are dropped and other hits go on.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null || __instance.IsPlayer()) return true;
                BeastTag tag = hit.m_hitType == SleepTag || Sleepers.Count > 0 ? TagOf(__instance) : null;
                if (tag == null) return hit.m_hitType != SleepTag;
                ZDO zdo = tag.View != null && tag.View.IsValid() ? tag.View.GetZDO() : null;
                if (zdo == null || !tag.View.IsOwner()) return hit.m_hitType != SleepTag;
                if (hit.m_hitType == SleepTag)
                {
                    // Each sleep hit on a living wild beast renews the tranquilizer window, even
                    // if the beast is already asleep.
                    if (!__instance.IsTamed() && !__instance.IsDead() && SleepArrow.Instance != null)
                        zdo.Set(TranqEndKey, Chieftains.NowMs + SleepArrow.Instance.TameMs);
                    // A new sleep starts only when none is running, so hits during a sleep do not
                    // extend it. Seconds are clamped to 0.5..600. The AI joins Sleepers at once
                    // and stops.
                    if (!__instance.IsTamed() && !__instance.IsDead() && zdo.GetLong(SleepEndKey, 0) == 0)
                    {
                        Player by = hit.GetAttacker() as Player;
                        float seconds = Mathf.Clamp(hit.m_skillLevel, 0.5f, 600f);
                        zdo.Set(CalmEndKey, 0L);
                        zdo.Set(SleepEndKey, Chieftains.NowMs + (long)(seconds * 1000f));
                        zdo.Set(SleepByKey, by != null ? by.GetPlayerID() : 0L);
                        zdo.Set(SleepByNameKey, by != null ? by.GetPlayerName() : string.Empty);
                        zdo.Set(SleepStarsKey, Mathf.Clamp(Mathf.RoundToInt(hit.m_radius), 0, 15));
                        tag.Sleeping = true;
                        if (tag.AI != null)
                        {
                            Sleepers.Add(tag.AI);
                            tag.AI.StopMoving();
                        }
                        AbilityFx.Play(__instance.GetCenterPoint(), Quaternion.identity, new[] { "vfx_creature_soothed" });
                    }
                    // The sleep hit is always consumed here, so the game never applies it as
                    // damage.
                    return false;
                }
                // Any other hit on a sleeping beast wakes it and clears the sleep keys. The
                // shooter gets the woke message only if the shooter is this machine's player.
                if (tag.Sleeping || zdo.GetLong(SleepEndKey, 0) > 0)
                {
                    // SleepByKey is read before ClearSleep zeroes it.
                    Player by = PlayerById(zdo.GetLong(SleepByKey, 0));
                    ClearSleep(zdo);
                    tag.Sleeping = false;
                    if (tag.AI != null) Sleepers.Remove(tag.AI);
                    if (by != null && ReferenceEquals(by, Player.m_localPlayer))
                        by.Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_bm_woke", __instance.GetHoverName()));
                }
                return true;
            }
        }

        // the owner and stars are recorded when the game tames a beast by feeding
        [HarmonyPatch(typeof(Tameable), "Tame")]
        private static class FeedTamePatch
        {
            /// <summary>
            /// On the owner, before the game tames a wild tagged beast, the closest player within
            /// 30 m is credited as owner, along with the stars published on that player's ZDO,
            /// clamped to 0..15. With no player near, __state stays default and the postfix does
            /// nothing.
            /// </summary>
            private static void Prefix(Tameable __instance, out (long, string, int) __state)
            {
                __state = default;
                Character character = __instance != null ? __instance.GetComponent<Character>() : null;
                BeastTag tag = TagOf(character);
                if (!Enabled || tag == null || character.IsTamed() || tag.View == null || !tag.View.IsValid() || !tag.View.IsOwner()) return;
                Player player = Player.GetClosestPlayer(__instance.transform.position, 30f);
                if (player == null) return;
                int stars = Mathf.Clamp(ZdoOf(player)?.GetInt(PlayerStarsKey, 0) ?? 0, 0, 15);
                __state = (player.GetPlayerID(), player.GetPlayerName(), stars);
                ZDO zdo = tag.View.GetZDO();
                zdo.Set(OwnerKey, __state.Item1);
                zdo.Set(OwnerNameKey, __state.Item2 ?? string.Empty);
                if (stars > 0) zdo.Set(BeastKey, 1);
            }

            /// <summary>
            /// After the game has tamed the beast, Tame records stars and sends the RPC without
            /// taming again, and with -1 stars so the tamer gets the skill gain but no extra
            /// message.
            /// </summary>
            private static void Postfix(Tameable __instance, (long, string, int) __state)
            {
                if (__state.Item1 == 0) return;
                BeastTag tag = TagOf(__instance.GetComponent<Character>());
                if (tag != null && tag.Character.IsTamed()) Tame(tag, __state.Item1, __state.Item2, __state.Item3, false, false);
            }
        }

        // taming speed: the fastest nearby player's factor, a fresh tranquilizer hit on top;
        // a non-vanilla kind may need a Beastmaster nearby to tame at all
        [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
        private static class TameSpeedPatch
        {
            /// <summary>
            /// time is the amount removed from the remaining taming time, so multiplying it speeds
            /// taming. The best published speed among players in the tameable's range wins, clamped
            /// to 1..20. A non-vanilla kind with no Beastmaster near makes no progress while the
            /// setting is on. Example: speed 1.5 with a tranquilizer factor of 2 removes 3 × time.
            /// </summary>
            private static void Prefix(Tameable __instance, ref float time)
            {
                BeastTag tag = Enabled ? __instance.GetComponent<BeastTag>() : null;
                if (tag?.Species == null) return;
                float factor = 1f;
                bool tamer = false;
                Near.Clear();
                Player.GetPlayersInRange(__instance.transform.position,
                    Mathf.Max(1f, __instance.m_tamingSpeedMultiplierRange), Near);
                foreach (Player player in Near)
                {
                    ZDO zdo = ZdoOf(player);
                    if (zdo == null) continue;
                    factor = Mathf.Max(factor, Mathf.Clamp(zdo.GetFloat(PlayerTameSpeedKey, 1f), 1f, 20f));
                    tamer |= zdo.GetInt(PlayerTamerKey, 0) == 1;
                }
                if (!tag.Species.Vanilla && !tamer && (_newNeedBeastmaster == null || _newNeedBeastmaster.Value))
                {
                    time = 0f;
                    return;
                }
                ZDO myZdo = tag.View != null && tag.View.IsValid() ? tag.View.GetZDO() : null;
                if (myZdo != null && SleepArrow.Instance != null && myZdo.GetLong(TranqEndKey, 0L) > Chieftains.NowMs)
                    factor *= SleepArrow.Instance.TameFactor;
                time *= factor;
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class MonsterSleepPatch
        {
            /// <summary>
            /// A sleeping monster's AI update is skipped and reported as handled, so it stands
            /// still and picks no target.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                if (Sleepers.Count == 0 || !Sleepers.Contains(__instance)) return true;
                __instance.StopMoving();
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        private static class AnimalPatch
        {
            /// <summary>
            /// Sleeping animals are frozen the same way as monsters. A tamed farm animal keeps the
            /// game's AI but has its target cleared and its retarget timer pushed back each frame.
            /// </summary>
            private static bool Prefix(AnimalAI __instance, ref bool __result)
            {
                if (Sleepers.Count > 0 && Sleepers.Contains(__instance))
                {
                    __instance.StopMoving();
                    __result = true;
                    return false;
                }
                if (FarmTamed.Count > 0 && FarmTamed.Contains(__instance))
                {
                    // a tamed farm beast does not look for targets of its own
                    if (AnimalTargetRef != null) AnimalTargetRef(__instance) = null;
                    if (AnimalTimerRef != null) AnimalTimerRef(__instance) = 5f;
                }
                return true;
            }

            /// <summary>
            /// Runs only when the game's update returned true for a tamed farm animal. A grazing
            /// target is walked to within 1.2 m, and when the item gives one unit the beast is fed;
            /// a target with an invalid view is dropped. With nothing to graze, it follows its
            /// stored player.
            /// </summary>
            private static void Postfix(AnimalAI __instance, bool __result, float dt)
            {
                if (!__result || FarmTamed.Count == 0 || !FarmTags.TryGetValue(__instance, out BeastTag tag) || tag == null) return;
                if (tag.GrazeOn != null)
                {
                    ItemDrop food = tag.GrazeOn;
                    ZNetView view = food.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        tag.GrazeOn = null;
                        return;
                    }
                    if (MoveToMethod != null && MoveToMethod(__instance, dt, food.transform.position, 1.2f, false))
                    {
                        if (food.RemoveOne()) Fed(tag);
                        tag.GrazeOn = null;
                    }
                }
                else if (tag.Follow != null && FollowMethod != null)
                {
                    FollowMethod(__instance, tag.Follow.gameObject, dt);
                }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            /// <summary>
            /// RPC handlers are registered on each Game start, so they exist before any command or
            /// tame message can arrive; the pending press is cleared for the new session.
            /// </summary>
            private static void Postfix()
            {
                ZRoutedRpc.instance?.Register<ZDOID, int, string>(CommandRpc, OnCommand);
                ZRoutedRpc.instance?.Register<long, string, int>(TamedRpc, OnTamed);
                _pressed = null;
                BeastPack.RegisterRpc();
            }
        }

        // E on one's own tamed beast: a hold takes its essence, a farm beast follows or stays
        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static class InteractPatch
        {
            /// <summary>
            /// Handles only a short, non-alt press by the local player on a tamed tagged beast. If
            /// BeastPack allows taking it, the press is recorded and swallowed so HoldPatch can
            /// decide between a tap and a hold. A farm beast toggles follow; anything else goes to
            /// the game.
            /// </summary>
            private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                if (!Enabled || alt || hold) return true;
                Player player = user as Player;
                if (player == null || player != Player.m_localPlayer) return true;
                BeastTag tag = __instance.GetComponent<BeastTag>();
                if (tag == null || tag.Character == null || !tag.Character.IsTamed() || tag.View == null || !tag.View.IsValid()) return true;
                if (BeastPack.CanTake(player, tag))
                {
                    _pressed = tag;
                    _pressedAt = Time.time;
                    __result = false;
                    return false;
                }
                if (tag.Species != null && tag.Species.Role == Role.Farm)
                {
                    Order(tag, player, !Follows(tag, player), true);
                    __result = true;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class HoldPatch
        {
            /// <summary>
            /// Resolves the recorded press each frame. A beast that is gone or dead cancels it. A
            /// release before HoldSeconds toggles follow. Holding to HoldSeconds takes the essence,
            /// but only if the player still hovers that same beast.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (_pressed != null)
                {
                    BeastTag tag = _pressed;
                    bool held = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
                    if (tag == null || tag.Character == null || tag.Character.IsDead())
                    {
                        _pressed = null;
                    }
                    else if (!held)
                    {
                        _pressed = null;
                        if (Time.time - _pressedAt < HoldSeconds) Order(tag, __instance, !Follows(tag, __instance), true);
                    }
                    else if (Time.time - _pressedAt >= HoldSeconds)
                    {
                        _pressed = null;
                        GameObject hover = __instance.GetHoverObject();
                        if (hover != null && hover.GetComponentInParent<BeastTag>() == tag) BeastPack.Take(__instance, tag);
                    }
                }
                // FollowAll fires on key down only when the player takes input and is not in build
                // mode; a key of None turns it off.
                KeyCode key = _followAllKey != null ? _followAllKey.Value : KeyCode.None;
                if (Enabled && key != KeyCode.None && ZInput.GetKeyDown(key, false) &&
                    (TakeInput == null || TakeInput(__instance)) && !__instance.InPlaceMode())
                    FollowAll(__instance);
            }
        }

        // feeding a tamed beast its food by hand
        [HarmonyPatch(typeof(Tameable), "UseItem")]
        private static class FeedPatch
        {
            /// <summary>
            /// Feeding by hand works only for a tamed beast given its own food. One item leaves the
            /// inventory, the fed mark goes to the owner's machine, and the game's own UseItem is
            /// skipped.
            /// </summary>
            private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                BeastTag tag = Enabled ? __instance.GetComponent<BeastTag>() : null;
                if (tag?.Species == null || item == null || tag.Character == null || !tag.Character.IsTamed() ||
                    !IsFood(tag.Species, item)) return true;
                user.GetInventory()?.RemoveOneItem(item);
                Send(tag, CmdFed, string.Empty);
                user.Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_bm_fed", __instance.GetHoverName()));
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Procreation), "Procreate")]
        private static class BreedPatch
        {
            /// <summary>
            /// A tamed summoned or sleeping beast never breeds, and a non-vanilla kind stops when
            /// FarmFull. Before Procreate runs, _breeder and _breeding are set so offspring awoken
            /// inside it inherit; the finalizer clears them even if Procreate throws.
            /// </summary>
            private static bool Prefix(Procreation __instance)
            {
                BeastTag tag = __instance.GetComponent<BeastTag>();
                if (tag != null && tag.Character != null && tag.Character.IsTamed())
                {
                    if (tag.Summoned || tag.Sleeping) return false;
                    if (tag.Species != null && !tag.Species.Vanilla && FarmFull(tag)) return false;
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                _breeder = view != null && view.IsValid() ? view.GetZDO() : null;
                _breeding = true;
                Shepherd(__instance, _breeder);
                return true;
            }

            private static void Finalizer()
            {
                _breeder = null;
                _breeding = false;
            }
        }

        [HarmonyPatch(typeof(Growup), "GrowUpdate")]
        private static class GrowPatch
        {
            /// <summary>
            /// Sets _breeder while a young one grows, so the adult spawned inside GrowUpdate
            /// inherits; _breeding stays false, so InheritPatch copies the Armored affix instead of
            /// rolling it.
            /// </summary>
            private static void Prefix(Growup __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                _breeder = view != null && view.IsValid() ? view.GetZDO() : null;
            }

            private static void Finalizer()
            {
                _breeder = null;
            }
        }

        // offspring and grown young inherit the parent's owner and marks
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class InheritPatch
        {
            /// <summary>
            /// Runs for every Character.Awake but acts only while _breeder is set, and skips the
            /// parent itself. It copies owner, beast mark, biome, and the tamer's numbers and
            /// ranks. Armored is rolled for a birth or copied for a grown young one, and applied
            /// after 0.5 s.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                ZDO parent = _breeder;
                if (parent == null || __instance == null || __instance.IsPlayer()) return;
                ZDO zdo = ZdoOf(__instance);
                if (zdo == null || ReferenceEquals(zdo, parent)) return;
                long owner = parent.GetLong(OwnerKey, 0);
                if (owner != 0)
                {
                    zdo.Set(OwnerKey, owner);
                    zdo.Set(OwnerNameKey, parent.GetString(OwnerNameKey, string.Empty));
                }
                if (parent.GetInt(BeastKey, 0) == 1) zdo.Set(BeastKey, 1);
                int biome = parent.GetInt("quaveto_biome", 0);
                if (biome > 0) zdo.Set("quaveto_biome", biome);
                zdo.Set(TamerColdHandKey, parent.GetFloat(TamerColdHandKey, 0f));
                zdo.Set(TamerHelKey, parent.GetFloat(TamerHelKey, 0f));
                zdo.Set(BeastmasterTalents.TamerRanksKey, parent.GetInt(BeastmasterTalents.TamerRanksKey, 0));
                if (_breeding ? BeastmasterTalents.RollArmored(parent) : parent.GetInt("quaveto_affix", 0) == (int)Affix.Armored)
                {
                    Character born = __instance;
                    AffixEffects.After(0.5f, () => Affixes.Force(born, Affix.Armored));
                }
            }
        }

        // a summoned beast cannot be butchered with a tamed-only weapon
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class KnifePatch
        {
            /// <summary>
            /// Stops the local player from hitting a summoned tamed beast with a tamed-only weapon,
            /// showing a message instead; all other hits go on.
            /// </summary>
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null || !__instance.IsTamed() || BeastTag.Live.Count == 0) return true;
                Player player = Player.m_localPlayer;
                if (player == null || !ReferenceEquals(hit.GetAttacker(), (Character)player) || !IsSummoned(__instance)) return true;
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                if (weapon?.m_shared == null || !weapon.m_shared.m_tamedOnly) return true;
                player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_bm_noknife"));
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static class HoverPatch
        {
            /// <summary>
            /// A wild beast shows its sleep and tranquilizer countdowns; an expired sleep that has
            /// not been cleared yet shows 0. The tranquilizer line shows the factor as a percent,
            /// so 1.5 gives 50. A tamed beast shows its owner and summon state, then either the
            /// hold hint with HoldSeconds or the farm hint.
            /// </summary>
            private static void Postfix(Tameable __instance, ref string __result)
            {
                BeastTag tag = Enabled ? __instance.GetComponent<BeastTag>() : null;
                if (tag?.Species == null || tag.View == null || !tag.View.IsValid() || tag.Character == null) return;
                ZDO zdo = tag.View.GetZDO();
                bool tamed = tag.Character.IsTamed();
                long sleepEnd = tamed ? 0L : zdo.GetLong(SleepEndKey, 0);
                long tranqEnd = tamed ? 0L : zdo.GetLong(TranqEndKey, 0);
                if (sleepEnd > 0 || tranqEnd > Chieftains.NowMs)
                {
                    string lines = sleepEnd > 0
                        ? Abilities.Format("$quaveto_bm_hover_sleep", Clock((sleepEnd - Chieftains.NowMs) / 1000f))
                        : string.Empty;
                    if (tranqEnd > Chieftains.NowMs && SleepArrow.Instance != null)
                    {
                        string tranq = Abilities.Format("$quaveto_bm_hover_tranq",
                            Levels.Num((SleepArrow.Instance.TameFactor - 1f) * 100f), Clock((tranqEnd - Chieftains.NowMs) / 1000f));
                        lines = lines.Length > 0 ? lines + "\n" + tranq : tranq;
                    }
                    __result = __result.Length > 0 ? __result + "\n" + lines : tag.Character.GetHoverName() + "\n" + lines;
                    return;
                }
                if (!tamed) return;
                string owner = zdo.GetString(OwnerNameKey, string.Empty);
                if (owner.Length > 0) __result += "\n" + Abilities.Format("$quaveto_bm_hover_owner", owner);
                if (tag.Summoned) __result += "\n" + Abilities.Localize("$quaveto_bm_hover_summon");
                Player local = Player.m_localPlayer;
                if (local != null && BeastPack.CanTake(local, tag))
                    __result += "\n" + Abilities.Format(tag.Summoned ? "$quaveto_bm_hover_return" : "$quaveto_bm_hover_take", Levels.Num(HoldSeconds));
                else if (tag.Species.Role == Role.Farm)
                    __result += "\n" + Abilities.Localize("$quaveto_bm_hover_farm");
            }
        }
    }
}

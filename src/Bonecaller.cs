/*
 * Adds a large poison skeleton enemy, cloned from a stock skeleton prefab, with its own copies of
 * that skeleton's weapons so their damage can be rescaled from config. Bind must run first to
 * create the config entries. Register then clones and stores the prefab and calls ApplyStats,
 * which rescales the copied weapons and reruns whenever health or attack change. Shoot tags its
 * projectile hits with PoisonTag; a Character.Damage prefix turns those hits into Marks, and
 * OpenRift queues Rifts. A Game.Update postfix walks both static lists and spawns minions through
 * Minion, and Game.Start clears them.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using BepInEx;
using UnityEngine;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace QUAVETO
{
    // Hel's Bonecaller: a giant green skeleton that comes with raids and as a chieftain. It shoots poison
    // arrows at players and poisoned knives at anything else, raises skeletons (some of them bombers) and
    // opens the Rift of Helheim, a portal that sends out a skeleton every few seconds. Whoever dies while
    // poisoned by it rises as one of its skeletons.
    internal static class Bonecaller
    {
        /// <summary>
        /// Config section that holds every key bound in Bind.
        /// </summary>
        private const string Section = "Bonecaller";
        internal const string Prefab = "QUAVETO_Bonecaller";
        /// <summary>
        /// Prefab cloned by Register; if the prefab manager cannot find it, Register only logs a
        /// warning and no Bonecaller is made.
        /// </summary>
        private const string Source = "Skeleton_Poison";
        /// <summary>
        /// Hit type that Shoot stamps on its projectile hits; PoisonHitPatch reacts only to hits
        /// with this value whose attacker passes Is.
        /// </summary>
        internal const HitData.HitType PoisonTag = (HitData.HitType)215;

        /// <summary>
        /// Config entries stay null until Bind runs, so the private readers below use ?. with a
        /// fallback equal to the bound default.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _health;
        private static ConfigEntry<float> _attack;
        private static ConfigEntry<float> _scale;
        private static ConfigEntry<string> _affixes;
        private static ConfigEntry<string> _chiefBiomes;
        private static ConfigEntry<float> _chiefChance;
        private static ConfigEntry<float> _castGap;
        private static ConfigEntry<float> _range;
        internal static ConfigEntry<float> RaiseCooldown;
        internal static ConfigEntry<int> RaiseCount;
        internal static ConfigEntry<int> RaiseLimit;
        private static ConfigEntry<float> _archers;
        private static ConfigEntry<float> _bombers;
        private static ConfigEntry<float> _minionBlast;
        private static ConfigEntry<int> _minionStars;
        private static ConfigEntry<float> _minionRadius;
        private static ConfigEntry<float> _minionSeconds;
        private static ConfigEntry<float> _minionTrigger;
        private static ConfigEntry<float> _minionSense;
        internal static ConfigEntry<float> ArrowCooldown;
        private static ConfigEntry<float> _arrowDamage;
        private static ConfigEntry<float> _arrowPoison;
        internal static ConfigEntry<float> ShotCast;
        internal static ConfigEntry<float> RaiseCast;
        internal static ConfigEntry<float> RiftCast;
        private static ConfigEntry<float> _knifeDamage;
        private static ConfigEntry<float> _knifePoison;
        private static ConfigEntry<float> _poisonSeconds;
        private static ConfigEntry<float> _shotSpeed;
        internal static ConfigEntry<float> RiftCooldown;
        private static ConfigEntry<float> _riftSeconds;
        private static ConfigEntry<float> _riftInterval;

        /// <summary>
        /// Counts as enabled while Bind has not run yet, because a null entry yields true.
        /// </summary>
        internal static bool On => _enabled == null || _enabled.Value;

        /// <summary>
        /// These clamps repeat the ranges given in Bind and also cover the unbound case: with
        /// _range still null, Range is 40.
        /// </summary>
        internal static float CastGap => Mathf.Clamp(_castGap?.Value ?? 2f, 0f, 60f);
        internal static float Range => Mathf.Clamp(_range?.Value ?? 40f, 5f, 100f);
        internal static float PoisonSeconds => Mathf.Clamp(_poisonSeconds?.Value ?? 30f, 1f, 120f);
        internal static float MinionSense => Mathf.Clamp(_minionSense?.Value ?? 40f, 5f, 100f);

        /// <summary>
        /// Picks the display name by language; NamePatch wraps it in a color tag.
        /// </summary>
        internal static string Name => Shared.IsRussian() ? "Костезов Хель" : "Hel's Bonecaller";

        /// <summary>
        /// Each cloned weapon's shared data, paired with its damages as they were when first
        /// recorded. ApplyStats always scales from this stored value, so repeated config changes
        /// don't compound. For example, with a recorded total of 20, an attack of 55 gives a factor
        /// of 2.75, and a later 110 gives 5.5 from the same base.
        /// </summary>
        private static readonly List<(ItemDrop.ItemData.SharedData shared, HitData.DamageTypes original)> Weapons =
            new List<(ItemDrop.ItemData.SharedData, HitData.DamageTypes)>();

        /// <summary>
        /// A target hit by its poison. Until is the Time.time when the mark lapses. Last is the
        /// target's latest known position, where the skeleton rises. Boss is the attacker's network
        /// id, looked up again at death. AllyOf is the chieftain id that is passed on to the
        /// minion.
        /// </summary>
        private sealed class Mark
        {
            internal Character Target;
            internal float Until;
            internal Vector3 Last;
            internal ZDOID Boss;
            internal string AllyOf;
        }

        /// <summary>
        /// An open portal. Left counts the spawns still to come, NextAt is the Time.time of the
        /// next spawn, and Interval is the gap between spawns.
        /// </summary>
        private sealed class Rift
        {
            internal Vector3 At;
            internal int Left;
            internal float NextAt;
            internal float Interval;
            internal ZDOID Boss;
            internal string AllyOf;
        }

        /// <summary>
        /// Static and local to this process; PoisonHitPatch and OpenRift fill these lists,
        /// TickPatch drains them, and ResetPatch clears them at game start.
        /// </summary>
        private static readonly List<Mark> Marks = new List<Mark>();
        private static readonly List<Rift> Rifts = new List<Rift>();

        /// <summary>
        /// Compared with a ZDO's prefab hash in Is; it is built from the same string as Prefab.
        /// </summary>
        private static readonly int PrefabHash = "QUAVETO_Bonecaller".GetStableHashCode();
        /// <summary>
        /// Accessor for the character's m_nview field; when it could not be made, Is falls back to
        /// GetComponent.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef =
            Shared.FieldRef<Character, ZNetView>("m_nview");

        /// <summary>
        /// Set only after a successful registration. _failed stops Register from trying again after
        /// an error.
        /// </summary>
        private static GameObject _prefab;
        private static bool _failed;

        internal static void Bind(ConfigFile config)
        {
            // Incremented after each entry so the keys are listed in the order they are bound.
            int order = 1;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: When true, Hel's Bonecaller, a giant green skeleton that casts the necromancer's abilities, comes with raids and as a chieftain (see the keys below). RU: Если true, Костезов Хель — огромный зелёный скелет с заклинаниями некроманта — приходит с рейдами и бывает вожаком (ключи ниже).", order: order++);
            _health = ConfigCategories.BindConfig(config, Section, "BaseHealth", 500f,
                "EN: Its health before the stars, the biome, the players online and the chieftain's percent. RU: Здоровье до звёзд, биома, числа игроков и процента вожака.", acceptableValues: new AcceptableValueRange<float>(1f, 100000f), order: order++);
            _attack = ConfigCategories.BindConfig(config, Section, "AttackDamage", 55f,
                "EN: Its mace blow before the stars and the percents (55 = the bear's bite); the mace keeps its blunt and poison shares. RU: Удар булавой до звёзд и процентов (55 — укус медведя); доли дробящего и яда — как у булавы.", acceptableValues: new AcceptableValueRange<float>(1f, 10000f), order: order++);
            _scale = ConfigCategories.BindConfig(config, Section, "SizePercent", 300f,
                "EN: Its size against the Rancid Remains, in percent. Restart the game after a change. RU: Размер относительно гнилого скелета, в процентах. После смены перезапустить игру.", acceptableValues: new AcceptableValueRange<float>(50f, 500f), order: order++);
            _affixes = ConfigCategories.BindConfig(config, Section, "Affixes", "Bloody, Explosive",
                "EN: Its affixes, at most two, comma separated (Explosive, Poisonous, Armored, Magic, Frost, Bloody, Splitting; empty = none). RU: Его аффиксы, не больше двух, через запятую (Explosive, Poisonous, Armored, Magic, Frost, Bloody, Splitting; пусто — без них).", order: order++);
            _chiefBiomes = ConfigCategories.BindConfig(config, Section, "ChieftainBiomes", "Swamp, Plains",
                "EN: The biomes where it may come as the chieftain, by the keys of the [Chieftains.<Biome>] sections (BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth), comma separated. RU: Биомы, где он может прийти вожаком, по ключам секций [Chieftains.<Биом>] (BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth), через запятую.", order: order++);
            _chiefChance = ConfigCategories.BindConfig(config, Section, "ChieftainChancePercent", 25f,
                "EN: Chance that a chieftain of ChieftainBiomes is the Bonecaller instead (the biome's chieftain in all else: gems, idols, roaming, lifetime; its loot is a skeleton's). RU: Шанс, что вожак биома из ChieftainBiomes окажется Костезовом (во всём остальном — вожак этого биома: самоцветы, идолы, блуждание, срок жизни; добыча — как у скелета).", acceptableValues: new AcceptableValueRange<float>(0f, 100f), order: order++);
            _castGap = ConfigCategories.BindConfig(config, Section, "CastGapSeconds", 2f,
                "EN: Least seconds between two of its spells. RU: Наименьшая пауза между двумя его заклинаниями, в секундах.", acceptableValues: new AcceptableValueRange<float>(0f, 60f), order: order++);
            _range = ConfigCategories.BindConfig(config, Section, "CastRange", 40f,
                "EN: It casts only with its target this close, in meters. RU: Колдует, только если цель не дальше стольких метров.", acceptableValues: new AcceptableValueRange<float>(5f, 100f), order: order++);
            RaiseCooldown = ConfigCategories.BindConfig(config, Section, "RaiseCooldown", 15f,
                "EN: Raise Undead: seconds between two casts. RU: Поднять нежить: секунд между двумя применениями.", acceptableValues: new AcceptableValueRange<float>(1f, 600f), order: order++);
            RaiseCount = ConfigCategories.BindConfig(config, Section, "RaiseCount", 2,
                "EN: Raise Undead: skeletons raised at once. RU: Поднять нежить: сколько скелетов за раз.", acceptableValues: new AcceptableValueRange<int>(1, 10), order: order++);
            RaiseLimit = ConfigCategories.BindConfig(config, Section, "RaiseLimit", 2,
                "EN: Raise Undead: most of its raised skeletons alive at once (the rift's and the poison's not counted); older ones crumble. RU: Поднять нежить: наибольшее число живых поднятых скелетов (разлома и яда не в счёт); старые рассыпаются.", acceptableValues: new AcceptableValueRange<int>(1, 20), order: order++);
            RaiseCast = ConfigCategories.BindConfig(config, Section, "RaiseCastSeconds", 2f,
                "EN: Raise Undead: seconds of its cast. RU: Поднять нежить: длительность каста в секундах.", acceptableValues: new AcceptableValueRange<float>(0f, 10f), order: order++);
            _archers = ConfigCategories.BindConfig(config, Section, "ArcherPercent", 20f,
                "EN: Its skeletons are the crypts' own: this percent archers, the rest swordsmen. RU: Его скелеты — как в склепах: столько процентов лучников, остальные мечники.", acceptableValues: new AcceptableValueRange<float>(0f, 100f), order: order++);
            _bombers = ConfigCategories.BindConfig(config, Section, "BomberChancePercent", 30f,
                "EN: Chance that a skeleton of its is a bomber: it blows up when killed, or when its MinionSeconds run out, next to an enemy. RU: Шанс, что его скелет — подрывник: взрывается, когда убит или когда вышли MinionSeconds, рядом с врагом.", acceptableValues: new AcceptableValueRange<float>(0f, 100f), order: order++);
            _minionBlast = ConfigCategories.BindConfig(config, Section, "BomberBlastPercent", 30f,
                "EN: A bomber's blast, blunt, in percent of its own blow (stars counted; 30: a blow of 100 blows up for 30). RU: Взрыв подрывника, дробящий, в процентах от его собственного удара (со звёздами; 30: при ударе 100 взрыв 30).", acceptableValues: new AcceptableValueRange<float>(0f, 1000f), order: order++);
            _minionStars = ConfigCategories.BindConfig(config, Section, "MinionStars", 2,
                "EN: Stars of its skeletons, always (2 = level 3). RU: Звёзды его скелетов, всегда (2 — уровень 3).", acceptableValues: new AcceptableValueRange<int>(0, 10), order: order++);
            _minionRadius = ConfigCategories.BindConfig(config, Section, "MinionBlastRadius", 4f,
                "EN: Radius of a bomber's blast in meters. RU: Радиус взрыва подрывника в метрах.", acceptableValues: new AcceptableValueRange<float>(0.5f, 20f), order: order++);
            _minionSeconds = ConfigCategories.BindConfig(config, Section, "MinionSeconds", 20f,
                "EN: Seconds a bomber lives; then it blows up next to an enemy or crumbles (the other skeletons stay). RU: Сколько секунд живёт подрывник; потом взрывается рядом с врагом или рассыпается (остальные скелеты остаются).", acceptableValues: new AcceptableValueRange<float>(1f, 300f), order: order++);
            _minionTrigger = ConfigCategories.BindConfig(config, Section, "MinionTriggerRange", 6f,
                "EN: A bomber blows up only with an enemy this close, in meters. RU: Подрывник взрывается, только если враг не дальше стольких метров.", acceptableValues: new AcceptableValueRange<float>(0.5f, 30f), order: order++);
            _minionSense = ConfigCategories.BindConfig(config, Section, "MinionSense", 40f,
                "EN: How far its bombers see enemies, in meters; they go for the nearest player in it first. RU: На каком расстоянии его подрывники видят врагов, в метрах; первым делом идут на ближайшего игрока.", acceptableValues: new AcceptableValueRange<float>(5f, 100f), order: order++);
            ArrowCooldown = ConfigCategories.BindConfig(config, Section, "ShotCooldown", 15f,
                "EN: Poisoned shot: seconds between two. RU: Отравленный выстрел: секунд между двумя.", acceptableValues: new AcceptableValueRange<float>(1f, 600f), order: order++);
            ShotCast = ConfigCategories.BindConfig(config, Section, "ShotCastSeconds", 1.5f,
                "EN: Poisoned shot: seconds of its cast (it stands and plays its cast); the shot flies where the target stood when the cast began. RU: Отравленный выстрел: длительность каста в секундах (стоит и колдует); выстрел летит туда, где цель стояла в начале каста.", acceptableValues: new AcceptableValueRange<float>(0f, 10f), order: order++);
            _arrowDamage = ConfigCategories.BindConfig(config, Section, "ArrowDamage", 25f,
                "EN: Poison arrow at a player: untyped damage (past armor and resistances). RU: Отравленная стрела в игрока: чистый урон (мимо брони и сопротивлений).", acceptableValues: new AcceptableValueRange<float>(0f, 10000f), order: order++);
            _arrowPoison = ConfigCategories.BindConfig(config, Section, "ArrowPoisonPercent", 30f,
                "EN: Poison arrow at a player: poison over PoisonSeconds in percent of its own blow (stars and percents counted). RU: Отравленная стрела в игрока: яд за PoisonSeconds в процентах от его собственного удара (со звёздами и процентами).", acceptableValues: new AcceptableValueRange<float>(0f, 1000f), order: order++);
            _knifeDamage = ConfigCategories.BindConfig(config, Section, "KnifeDamage", 50f,
                "EN: Poisoned knife at any other enemy (tamed creatures, summons, other creatures): untyped damage. RU: Отравленный нож в любого другого врага (прирученные, призванные, другие существа): чистый урон.", acceptableValues: new AcceptableValueRange<float>(0f, 10000f), order: order++);
            _knifePoison = ConfigCategories.BindConfig(config, Section, "KnifePoisonPercent", 100f,
                "EN: Poisoned knife: poison over PoisonSeconds in percent of its own blow (stars and percents counted). RU: Отравленный нож: яд за PoisonSeconds в процентах от его собственного удара (со звёздами и процентами).", acceptableValues: new AcceptableValueRange<float>(0f, 1000f), order: order++);
            _poisonSeconds = ConfigCategories.BindConfig(config, Section, "PoisonSeconds", 10f,
                "EN: Seconds its poison lasts; whoever dies in that time (a player too) rises as its skeleton. RU: Сколько секунд действует его яд; кто умрёт за это время (и игрок тоже), встаёт его скелетом.", acceptableValues: new AcceptableValueRange<float>(1f, 120f), order: order++);
            _shotSpeed = ConfigCategories.BindConfig(config, Section, "ShotSpeedPercent", 50f,
                "EN: Speed of the arrow and the knife in percent of a bow's arrow (50 = half as fast); they fly straight. RU: Скорость стрелы и ножа в процентах от стрелы из лука (50 — вдвое медленнее); летят по прямой.", acceptableValues: new AcceptableValueRange<float>(10f, 300f), order: order++);
            RiftCooldown = ConfigCategories.BindConfig(config, Section, "RiftCooldown", 40f,
                "EN: Rift of Helheim: seconds between two. RU: Разлом Хельхейма: секунд между двумя.", acceptableValues: new AcceptableValueRange<float>(1f, 600f), order: order++);
            RiftCast = ConfigCategories.BindConfig(config, Section, "RiftCastSeconds", 3f,
                "EN: Rift of Helheim: seconds of its cast. RU: Разлом Хельхейма: длительность каста в секундах.", acceptableValues: new AcceptableValueRange<float>(0f, 10f), order: order++);
            _riftSeconds = ConfigCategories.BindConfig(config, Section, "RiftSeconds", 20f,
                "EN: Rift of Helheim: seconds the portal stays open. RU: Разлом Хельхейма: сколько секунд открыт портал.", acceptableValues: new AcceptableValueRange<float>(1f, 120f), order: order++);
            _riftInterval = ConfigCategories.BindConfig(config, Section, "RiftInterval", 2f,
                "EN: Rift of Helheim: a bomber comes out every this many seconds. RU: Разлом Хельхейма: подрывник выходит каждые столько секунд.", acceptableValues: new AcceptableValueRange<float>(0.2f, 30f), order: order++);

            // Only health and attack are reapplied live; size is read only in Register, which is
            // why its description asks for a restart.
            _health.SettingChanged += (_, __) => ApplyStats();
            _attack.SettingChanged += (_, __) => ApplyStats();
            Shared.AddTexts(Texts);
        }

        /// <summary>
        /// Localization keys used by m_name in Register and by the message in OpenRift.
        /// </summary>
        private static readonly (string key, string english, string russian)[] Texts =
        {
            ("enemy_quaveto_bonecaller", "Hel's Bonecaller", "Костезов Хель"),
            ("msg_quaveto_bonecaller_rift", "Hel's Bonecaller opens the Rift of Helheim!", "Костезов Хель открывает Разлом Хельхейма!"),
        };

        // A clone of the crypts' poison skeleton: bigger, with a skeleton's loot and weapons of its own
        internal static void Register()
        {
            // Makes Register callable many times: it does its work once, never retries after a
            // failure, and waits until the prefab manager exists.
            if (_prefab != null || _failed || PrefabManager.Instance == null)
            {
                return;
            }
            // A missing source returns without setting _failed, so a later call can try again.
            GameObject source = PrefabManager.Instance.GetPrefab(Source);
            if (source == null)
            {
                Shared.Log.LogWarning("QUAVETO: " + Source + " is missing; no Bonecaller.");
                return;
            }
            try
            {
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(Prefab, source);
                Humanoid humanoid = prefab != null ? prefab.GetComponent<Humanoid>() : null;
                if (humanoid == null)
                {
                    _failed = true;
                    Shared.Log.LogError("QUAVETO: the Bonecaller could not be made.");
                    return;
                }
                humanoid.m_name = "$enemy_quaveto_bonecaller";
                humanoid.m_boss = false;
                CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
                // Loot is copied into a new list from the plain Skeleton prefab, so the clone does
                // not share that list object; if either drop component or list is missing, the
                // clone keeps the drops of its source.
                CharacterDrop skeleton = PrefabManager.Instance.GetPrefab("Skeleton")?.GetComponent<CharacterDrop>();
                if (drop != null && skeleton?.m_drops != null)
                {
                    drop.m_drops = new List<CharacterDrop.Drop>(skeleton.m_drops);
                }
                // The scale multiplies the source's scale by the percent over 100; for example,
                // 300 makes it three times the source in every axis.
                prefab.transform.localScale = source.transform.localScale * Mathf.Clamp(_scale?.Value ?? 300f, 50f, 500f) / 100f;
                // Default items, random weapons and each random set get swapped for clones, so
                // that rescaling in ApplyStats never touches the source skeleton's weapons.
                humanoid.m_defaultItems = OwnWeapons(humanoid.m_defaultItems);
                humanoid.m_randomWeapon = OwnWeapons(humanoid.m_randomWeapon);
                if (humanoid.m_randomSets != null)
                {
                    foreach (var set in humanoid.m_randomSets)
                    {
                        if (set != null)
                        {
                            set.m_items = OwnWeapons(set.m_items);
                        }
                    }
                }

                // It never flees
                MonsterAI ai = prefab.GetComponent<MonsterAI>();
                // With these flags cleared the AI has no low-health, unalerted or
                // unreachable-target reason to flee.
                if (ai != null)
                {
                    ai.m_fleeIfLowHealth = 0f;
                    ai.m_fleeIfNotAlerted = false;
                    ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                }

                // Added to the prefab before it is registered, so every instantiated copy carries
                // the component.
                prefab.AddComponent<BonecallerBrain>();

                PrefabManager.Instance.AddPrefab(prefab);
                _prefab = prefab;
                Bomber.HostileObject(false);
                Bomber.HostileObject(true);
                // Runs after _prefab is stored and Weapons is filled by OwnWeapons, so both the
                // health and the weapon scaling take effect.
                ApplyStats();
                Shared.Log.LogInfo("QUAVETO: Hel's Bonecaller registered.");
            }
            catch (Exception e)
            {
                // Marks the failure so later Register calls return at once.
                _failed = true;
                Shared.Log.LogError("QUAVETO: the Bonecaller failed. " + e);
            }
        }

        // Own weapon prefabs, so the skeleton's originals keep their damage
        private static GameObject[] OwnWeapons(GameObject[] items)
        {
            // A null array stays null, so the Humanoid field keeps the same shape as in the
            // source.
            if (items == null)
            {
                return null;
            }
            // The result is a new array of the same length, and the input array is left unchanged.
            GameObject[] copy = new GameObject[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                GameObject item = items[i];
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                // Entries without item data, or whose CombatDamage is not above zero, are kept as
                // they are; only damaging weapons get their own clone.
                if (drop?.m_itemData?.m_shared == null || Abilities.CombatDamage(drop.m_itemData.m_shared.m_damages) <= 0f)
                {
                    copy[i] = item;
                    continue;
                }
                string name = "QUAVETO_Bonecaller_" + item.name;
                // Reuses an existing clone by name, so a weapon that appears in several arrays, or
                // a second registration, doesn't create a second prefab.
                GameObject clone = PrefabManager.Instance.GetPrefab(name) ?? PrefabManager.Instance.CreateClonedPrefab(name, item);
                ItemDrop.ItemData.SharedData shared = clone.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Checked by reference so that each shared data is recorded and added as an item
                // only once, keeping its first damages as the original.
                if (!Weapons.Exists(w => w.shared == shared))
                {
                    Weapons.Add((shared, shared.m_damages));
                    ItemManager.Instance.AddItem(new CustomItem(clone, false));
                }
                copy[i] = clone;
            }
            return copy;
        }

        // Its health, and its weapons' damages scaled to the configured blow
        private static void ApplyStats()
        {
            if (_prefab != null)
            {
                Humanoid humanoid = _prefab.GetComponent<Humanoid>();
                if (humanoid != null)
                {
                    // Written onto the prefab's Humanoid, at least 1.
                    humanoid.m_health = Mathf.Max(1f, _health?.Value ?? 500f);
                }
            }
            // The configured blow, at least 1, that every recorded weapon is scaled to.
            float target = Mathf.Max(1f, _attack?.Value ?? 55f);
            foreach (var entry in Weapons)
            {
                ItemDrop.ItemData.SharedData shared = entry.shared;
                HitData.DamageTypes original = entry.original;
                float bases = Abilities.CombatDamage(original);
                HitData.DamageTypes damages = original;
                // The factor is target over base, so all damage types keep their shares. If
                // CombatDamage of the original is 40 and the target is 55, every type is
                // multiplied by 1.375. A zero base gives a factor of 1, which leaves the original
                // as it is.
                damages.Modify(bases > 0f ? target / bases : 1f);
                shared.m_damages = damages;
            }
            AffixEffects.ForgetHit(Prefab);
        }

        internal static bool Is(Character character)
        {
            // Players are never Bonecallers, whatever their prefab.
            if (character == null || character.IsPlayer())
            {
                return false;
            }
            ZNetView view = ViewRef != null ? ViewRef(character) : character.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Uses the network object's prefab hash when there is a valid ZDO; without one, it
            // falls back to comparing the prefab name.
            return zdo != null ? zdo.GetPrefab() == PrefabHash : Plugin.GetPrefabName(character.gameObject) == Prefab;
        }

        internal static bool IsPrefab(string name) => name == Prefab;

        // Its prefab when the chieftain of this kind's biome rolls to be the Bonecaller, else null
        internal static string ChiefPrefab(Chieftains.Kind kind)
        {
            // Gives null when the feature is off, the prefab is unregistered, the kind is null, or
            // the biome key is not in ChieftainBiomes.
            if (!On || _prefab == null || kind == null || !InList(_chiefBiomes?.Value ?? "Swamp, Plains", kind.Key))
            {
                return null;
            }
            // One roll per call: with a 25 percent chance, a Random.value below 0.25 picks the
            // Bonecaller, so about one chieftain in four.
            return UnityEngine.Random.value * 100f < Mathf.Clamp(_chiefChance?.Value ?? 25f, 0f, 100f) ? Prefab : null;
        }

        internal static bool InList(string list, string key)
        {
            // Each comma-separated item is trimmed and compared without case, so " swamp" matches
            // Swamp; a null list is treated as empty.
            foreach (string item in (list ?? string.Empty).Split(','))
            {
                if (string.Equals(item.Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // At most two of the configured affixes, valid and distinct
        internal static void SetAffixes(Character boss)
        {
            ZNetView view = boss != null ? boss.GetComponent<ZNetView>() : null;
            // Only the owner of the network object writes its ZDO; other clients return without
            // changes.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            List<Affix> list = new List<Affix>();
            foreach (string item in (_affixes?.Value ?? "Bloody, Explosive").Split(','))
            {
                // Invalid names, None and repeats are dropped, so "Bloody, bloody, Foo, Explosive"
                // yields Bloody then Explosive. Enum.TryParse also accepts numeric strings. The
                // list may hold more than two, but only the first two are stored.
                if (Enum.TryParse(item.Trim(), true, out Affix affix) && affix != Affix.None && !list.Contains(affix))
                {
                    list.Add(affix);
                }
            }
            ZDO zdo = view.GetZDO();
            // The first affix is stored, or -1 when the list is empty; the second is stored, or 0
            // when there is none.
            zdo.Set("quaveto_affix", list.Count > 0 ? (int)list[0] : -1);
            zdo.Set("quaveto_affix2", list.Count > 1 ? (int)list[1] : 0);
        }

        // Its id when it is a chieftain, else empty
        internal static string AllyIdOf(Character boss)
        {
            // Non-chieftains, and bosses without a valid network view, give an empty id.
            if (boss == null || !Chieftains.Is(boss))
            {
                return string.Empty;
            }
            ZNetView view = boss.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO().m_uid.ToString() : string.Empty;
        }

        internal static Character SpawnAt(Vector3 spot, Vector3 facing)
        {
            if (_prefab == null)
            {
                return null;
            }
            // Facing is flattened to the ground plane; a near-zero result falls back to world
            // forward so that LookRotation gets a usable vector.
            facing.y = 0f;
            // Spawned half a metre above the spot.
            Character boss = UnityEngine.Object.Instantiate(_prefab, spot + Vector3.up * 0.5f,
                Quaternion.LookRotation(facing.sqrMagnitude > 0.01f ? facing : Vector3.forward)).GetComponent<Character>();
            // Affixes are written right after instantiation, and only where this client owns the
            // new object.
            SetAffixes(boss);
            if (boss != null && boss.GetBaseAI() is MonsterAI ai)
            {
                ai.SetDespawnInDay(false);
            }
            return boss;
        }

        // A raised skeleton of its own: archer and bomber by the configured chances
        internal static Character Minion(Character boss, Vector3 at, string allyOf)
        {
            // Two independent rolls: with 20 and 30 percent, about 6 percent of minions are archer
            // bombers and 56 percent are plain swordsmen.
            bool archer = UnityEngine.Random.value * 100f < Mathf.Clamp(_archers?.Value ?? 20f, 0f, 100f);
            bool bomber = UnityEngine.Random.value * 100f < Mathf.Clamp(_bombers?.Value ?? 30f, 0f, 100f);
            // Boss may be null here, since Marks and Rifts can outlive it; all numeric settings
            // are clamped to their Bind ranges before being passed on.
            return Bomber.SpawnHostile(boss, at, archer, bomber,
                Mathf.Max(0f, _minionBlast?.Value ?? 30f),
                Mathf.Clamp(_minionRadius?.Value ?? 4f, 0.5f, 20f),
                Mathf.Clamp(_minionSeconds?.Value ?? 20f, 1f, 300f),
                Mathf.Clamp(_minionTrigger?.Value ?? 6f, 0.5f, 30f),
                MinionSense,
                Mathf.Clamp(_minionStars?.Value ?? 2, 0, 10),
                allyOf);
        }

        /// <summary>
        /// Built lazily on first use; zero means it is not computed yet.
        /// </summary>
        private static int _groundMask;

        // A spot 2 m ahead of it and to the side, dropped to the ground
        internal static Vector3 Beside(Character boss, float side)
        {
            if (_groundMask == 0)
            {
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            }
            Transform me = boss.transform;
            // A negative side places the spot to the left, a positive one to the right, always 2 m
            // ahead.
            Vector3 spot = me.position + me.right * side + me.forward * 2f;
            // The ray starts 3 m above the spot and reaches 8 m down, so it finds ground from 3 m
            // above to 5 m below; on a miss the raw spot is used.
            return Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, _groundMask) ? hit.point : spot;
        }

        // Its shot: the poison arrow at a player, the knife at anything else; straight and dodgeable
        internal static void Shoot(Character boss, Character target, Vector3 aim)
        {
            bool player = target != null && target.IsPlayer();
            // Non-players get the knife from Subjugation, or the arrow when the knife is null;
            // with no projectile at all, nothing is fired.
            GameObject projectile = player ? ArrowProjectile() : Subjugation.Knife ?? ArrowProjectile();
            if (projectile == null)
            {
                return;
            }
            HitData hit = new HitData();
            if (player)
            {
                hit.m_damage.m_damage = Mathf.Max(0f, _arrowDamage?.Value ?? 25f);
                // Poison is a percent of MobHit for this boss; for example, a MobHit of 100 at 30
                // percent gives 30 poison on top of the untyped damage.
                hit.m_damage.m_poison = AffixEffects.MobHit(boss) * Mathf.Max(0f, _arrowPoison?.Value ?? 30f) / 100f;
            }
            else
            {
                hit.m_damage.m_damage = Mathf.Max(0f, _knifeDamage?.Value ?? 50f);
                hit.m_damage.m_poison = AffixEffects.MobHit(boss) * Mathf.Max(0f, _knifePoison?.Value ?? 100f) / 100f;
            }
            // The tag lets PoisonHitPatch mark the target when this hit lands.
            hit.m_hitType = PoisonTag;
            hit.m_pushForce = 5f;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.SetAttacker(boss);
            // Fired from 0.8 m in front of its eyes so the shot clears its own body.
            Vector3 origin = boss.GetEyePoint() + boss.transform.forward * 0.8f;
            Vector3 direction = aim - origin;
            // An aim point within 0.1 m of the origin has no usable direction, so no shot is made.
            if (direction.sqrMagnitude < 0.01f)
            {
                return;
            }
            direction.Normalize();
            GameObject shot = UnityEngine.Object.Instantiate(projectile, origin, Quaternion.LookRotation(direction));
            Projectile component = shot.GetComponent<Projectile>();
            if (component == null)
            {
                // A prefab without a Projectile component can't be set up, so the instance is
                // removed at once.
                UnityEngine.Object.Destroy(shot);
                return;
            }
            // No gravity, so it flies straight; it drops no item, spawns nothing on hit, doesn't
            // hit its shooter, and lives at least 4 seconds.
            component.m_gravity = 0f;
            component.m_respawnItemOnHit = false;
            component.m_spawnOnHit = null;
            component.m_hitOwner = false;
            component.m_ttl = Mathf.Max(component.m_ttl, 4f);
            // Speed is the bow's arrow speed times the percent over 100; with the 60 fallback and
            // 50 percent, it flies at 30 m/s and covers at least 120 m in 4 seconds.
            component.Setup(boss, direction * BowSpeed() * Mathf.Clamp(_shotSpeed?.Value ?? 50f, 10f, 300f) / 100f, -1f, hit, null, null);
        }

        private static float BowSpeed()
        {
            float? speed = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Bow")?.GetComponent<ItemDrop>()?.
                m_itemData?.m_shared?.m_attack?.m_projectileVel : null;
            // A missing speed fails the comparison, as does any value of 1 or below, and both give
            // 60.
            return speed > 1f ? speed.Value : 60f;
        }

        private static GameObject _arrow;

        // The projectile of the poison arrow
        private static GameObject ArrowProjectile()
        {
            // Cached once found; while the object database or the arrow prefab is missing, it
            // stays null and the lookup is tried again on the next call.
            if (_arrow == null && ObjectDB.instance)
            {
                _arrow = ObjectDB.instance.GetItemPrefab("ArrowPoison")?.GetComponent<ItemDrop>()?.
                    m_itemData?.m_shared?.m_attack?.m_attackProjectile;
            }
            return _arrow;
        }

        // Marks a target its poison hit; dying while marked, the target rises as its skeleton
        private static void Watch(Character boss, Character target, float seconds)
        {
            // One mark per target: a fresh hit replaces the old mark and restarts the window.
            Marks.RemoveAll(m => m.Target == target);
            // Two seconds of grace past the poison: a hit at time 100 with PoisonSeconds of 10
            // gives an Until of 112. A boss without a ZDO is stored as ZDOID.None.
            Marks.Add(new Mark { Target = target, Until = Time.time + seconds + 2f,
                Last = target.transform.position, Boss = boss.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None,
                AllyOf = AllyIdOf(boss) });
        }

        // Its Rift of Helheim: a portal behind it that sends out a skeleton every interval while it is open
        internal static void OpenRift(Character boss, Vector3 target)
        {
            Vector3 away = boss.transform.position - target;
            away.y = 0f;
            // Points from the target through the boss, flattened; if the two stand at the same
            // spot, the point behind the boss is used.
            away = away.sqrMagnitude > 0.01f ? away.normalized : -boss.transform.forward;
            Vector3 at = boss.transform.position + away * 3f;
            // Dropped to the solid ground height when the zone system can give one; otherwise the
            // boss's own height is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float ground))
            {
                at.y = ground;
            }
            float seconds = Mathf.Clamp(_riftSeconds?.Value ?? 20f, 1f, 120f);
            float interval = Mathf.Clamp(_riftInterval?.Value ?? 2f, 0.2f, 30f);
            // The spawn count is seconds over interval, rounded down and at least 1: 20 over 2
            // gives 10 spawns, and 1 over 2 gives 0, raised to 1. The first spawn comes one
            // interval after opening.
            Rifts.Add(new Rift { At = at, Left = Mathf.Max(1, Mathf.FloorToInt(seconds / interval)),
                Boss = boss.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None,
                AllyOf = AllyIdOf(boss),
                NextAt = Time.time + interval, Interval = interval });
            // The portal effect outlasts the spawn window by a second; the message reaches every
            // player within 60 m.
            WorldFx.Copy("portal_wood", at, Quaternion.LookRotation(-away).eulerAngles.y, 1f, seconds + 1f);
            WorldFx.FlashAll(at, new Color(0.45f, 1f, 0.55f), 12f, 5f, 1.5f);
            Player.MessageAllInRange(at, 60f, MessageHud.MessageType.Center, "$msg_quaveto_bonecaller_rift");
        }

        private static Character Find(ZDOID id)
        {
            // ZDOID.None, a missing scene or an object that is not loaded all give null.
            GameObject instance = id != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            return instance ? instance.GetComponent<Character>() : null;
        }

        internal static void RegisterCommands()
        {
            // Debug console command; with "chief" it spawns the Bonecaller as the chieftain of the
            // biome the player stands in, and otherwise it spawns a plain one.
            new Terminal.ConsoleCommand("g3a3bonecaller",
                "[QUAVETO] g3a3bonecaller [chief]: Hel's Bonecaller 20 m away (chief: as the chieftain of the biome you stand in)",
                args =>
                {
                    Player player = Player.m_localPlayer;
                    if (player == null || _prefab == null)
                    {
                        return "no player or no Bonecaller";
                    }
                    // Normalizing the random point puts the spawn exactly 20 m away horizontally,
                    // in a random direction.
                    Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * 20f;
                    Vector3 area = player.transform.position + new Vector3(offset.x, 0f, offset.y);
                    if (args.Length > 1 && args[1].Trim().Equals("chief", StringComparison.OrdinalIgnoreCase))
                    {
                        Chieftains.Kind kind = Chieftains.KindFor(player.GetCurrentBiome());
                        if (kind == null)
                        {
                            return "no chieftain in this biome";
                        }
                        // Prefab is passed so the chieftain comes out as the Bonecaller instead of
                        // the biome's own kind.
                        Character chief = Chieftains.SpawnAt(area, kind, -1, true, null, Prefab);
                        args.Context?.AddString(chief ? "QUAVETO: Hel's Bonecaller made as the " + kind.English : "QUAVETO: no place found");
                        return true;
                    }
                    // Only the plain spawn is snapped to the ground here.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(area, out float ground))
                    {
                        area.y = ground;
                    }
                    // Faces the player from the spawn spot.
                    SpawnAt(area, player.transform.position - area);
                    args.Context?.AddString("QUAVETO: Hel's Bonecaller made");
                    return true;
                }, true);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class PoisonHitPatch
        {
            // First, so the hit marks its target before other patches act on it
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Needs both the tag and a Bonecaller attacker, so other uses of the same hit type
                // are ignored.
                if (hit != null && hit.m_hitType == PoisonTag && __instance != null
                    && hit.GetAttacker() is Character attacker && Is(attacker))
                {
                    Watch(attacker, __instance, PoisonSeconds);
                }
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Update))]
        private static class TickPatch
        {
            private static void Postfix()
            {
                // Fast exit on the usual frame, when nothing is tracked.
                if (Marks.Count == 0 && Rifts.Count == 0)
                {
                    return;
                }
                // Walked backwards so RemoveAt never skips an entry.
                for (int i = Marks.Count - 1; i >= 0; i--)
                {
                    Mark mark = Marks[i];
                    // A living target only refreshes Last; its mark is dropped once Until has
                    // passed, and no minion is spawned.
                    if (mark.Target != null && !mark.Target.IsDead())
                    {
                        mark.Last = mark.Target.transform.position;
                        if (Time.time > mark.Until)
                        {
                            Marks.RemoveAt(i);
                        }
                        continue;
                    }
                    // A dead or destroyed target ends the mark. It rises at its last known
                    // position if it died within the window, and if the boss is either gone or
                    // within 100 m of that spot.
                    Marks.RemoveAt(i);
                    Character boss = Find(mark.Boss);
                    if (Time.time <= mark.Until && (boss == null || Vector3.Distance(boss.transform.position, mark.Last) < 100f))
                    {
                        Minion(boss, mark.Last, mark.AllyOf);
                    }
                }
                for (int i = Rifts.Count - 1; i >= 0; i--)
                {
                    Rift rift = Rifts[i];
                    if (Time.time < rift.NextAt)
                    {
                        continue;
                    }
                    // NextAt advances by Interval instead of restarting from now, which keeps the
                    // schedule steady; a late rift still spawns at most once per frame.
                    rift.NextAt += rift.Interval;
                    rift.Left--;
                    // Spread by up to 0.8 m on each axis so minions don't stack on one point.
                    Vector3 spot = rift.At + new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), 0f, UnityEngine.Random.Range(-0.8f, 0.8f));
                    // The boss may be gone by now; Find then gives null, and Minion still gets the
                    // stored AllyOf.
                    Minion(Find(rift.Boss), spot, rift.AllyOf);
                    if (rift.Left <= 0)
                    {
                        Rifts.RemoveAt(i);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class ResetPatch
        {
            private static void Postfix()
            {
                // Clears state left over from the previous game, whose targets and rifts no longer
                // apply.
                Marks.Clear();
                Rifts.Clear();
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        private static class NamePatch
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                // Only Bonecallers get the colored name; other characters keep the original
                // result.
                if (Is(__instance))
                {
                    __result = "<color=#9BE36B>" + Name + "</color>";
                }
            }
        }
    }
}

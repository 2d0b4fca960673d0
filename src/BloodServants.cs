/*
 * Builds two friendly skeleton prefabs, a sword fighter and an archer, cloned from the game's
 * friendly skeleton, and keeps the local player's set of them alive. Each slot is tied to its body
 * by a generation number stored both in the player's custom data and on the servant's ZDO. A
 * half-second tick on Player.FixedUpdate runs Keep, which uses Find to match living bodies to
 * slots and unsummon any extras, then moves far servants, refreshes their stats every two seconds
 * and raises missing ones after a settling delay. Refresh writes damage, talent values and health
 * onto each servant's ZDO, where the Harmony patches on Character.Damage and RPC_Damage read them
 * back. The static fields hold the state for the single player stored in _for.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static QUAVETO.Shared;

namespace QUAVETO;

/// <summary>
/// The blood mage's servants: friendly skeletons that stay by the mage, strike for a share of his weapon's
/// damage and grow with his blood magic skill. The summon bonus adds more of them, up to six.
/// </summary>
internal static class BloodServants
{
    /// <summary>
    /// Custom-data key bases for slots 0 and 1; KeyOf appends a number to them for the higher
    /// slots.
    /// </summary>
    private static readonly string[] Keys = { "quaveto_servant_sword", "quaveto_servant_archer" };
    /// <summary>
    /// Indexed by role and multiplied into the material colors in Make: bluish for the sword
    /// servant, greenish for the archer.
    /// </summary>
    private static readonly Color[] Tints = { new(0.55f, 0.80f, 1.00f), new(0.55f, 1.00f, 0.40f) };
    internal const string SwordPrefab = "QUAVETO_ServantSword";
    internal const string ArcherPrefab = "QUAVETO_ServantArcher";
    /// <summary>
    /// ZdoOf holds the owner's player ID; ZdoGen holds the generation that must match the owner's
    /// slot entry for the body to count.
    /// </summary>
    private const string ZdoOf = "quaveto_servantOf", ZdoGen = "quaveto_servantGen";
    /// <summary>
    /// Per-strike damage stored by Refresh and read by HitPatch, which falls back to 10 when it is
    /// missing.
    /// </summary>
    internal const string ZdoHit = "quaveto_servantHit";
    /// <summary>
    /// ZdoExtra is the percent of the hit added as frost or poison; ZdoGuard is the percent of
    /// incoming damage that ArmorPatch soaks, clamped to 0..90.
    /// </summary>
    private const string ZdoExtra = "quaveto_servantExtra", ZdoGuard = "quaveto_servantGuard";
    /// <summary>
    /// ZdoHaste divides the attack interval; ZdoHel decides whether this servant's hits put a mark
    /// on their target.
    /// </summary>
    private const string ZdoHaste = "quaveto_servantHaste", ZdoHel = "quaveto_servantHel";
    /// <summary>
    /// Expiry in ZNet time ticks, checked by ServantBody.Tick; when it is missing or 0, the servant
    /// has no time limit.
    /// </summary>
    internal const string ZdoUntil = "quaveto_servantUntil";
    /// <summary>
    /// Equals the largest count Slots can return (2 + 2 * 2).
    /// </summary>
    private const int MaxSlots = 6;
    /// <summary>
    /// Cached after the first successful build; _failed stops any retry once building has thrown.
    /// </summary>
    private static GameObject[] _prefabs;
    private static bool _failed;
    /// <summary>
    /// Set once by RegisterTaunt; while it is null, Guard never fires.
    /// </summary>
    private static StatusEffect _taunt;
    /// <summary>
    /// The player whose state is held in Seen and the timers below; when it changes, Keep resets
    /// that state.
    /// </summary>
    private static Player _for;
    /// <summary>
    /// _nextTick limits Keep to once every 0.5 s; _nextStats spaces both stat refreshes and
    /// dismissals two seconds apart.
    /// </summary>
    private static float _nextTick;
    private static float _nextStats;
    /// <summary>
    /// The time Keep first found servants wanted; -1 means inactive. Raising waits until 4 s after
    /// this.
    /// </summary>
    private static float _activeSince = -1f;
    /// <summary>
    /// The last time the tracked player changed or the player jumped; raising waits 3 s after this,
    /// and a body lost within 1 s of it does not free its slot.
    /// </summary>
    private static float _settledSince;
    /// <summary>
    /// The body last seen in each slot and its distance from the player at that moment. Together
    /// they tell a servant lost near the player apart from one left behind.
    /// </summary>
    private static readonly Character[] Seen = new Character[MaxSlots];
    private static readonly float[] SeenDistance = new float[MaxSlots];
    /// <summary>
    /// Used to spot jumps: more than 40 m of movement between two half-second ticks.
    /// </summary>
    private static Vector3 _lastPosition;
    private static float _guardReady;
    /// <summary>
    /// Maps a target's ZDO id to the Time.time at which its Hel mark ends. Entries are local to
    /// this client and are pruned once there are more than 64.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> HelMarks = new();
    /// <summary>
    /// A reused buffer for the characters found in range during Guard.
    /// </summary>
    private static readonly List<Character> Around = new();
    /// <summary>
    /// Set while Guard deals its taunt hits, so that HitPatch ignores the attacker and does not
    /// turn those hits into servant damage.
    /// </summary>
    private static bool _striking;
    /// <summary>
    /// Tuning values; when this is null, every read falls back to the ?? defaults shown at each
    /// use.
    /// </summary>
    internal static RaiseServants Numbers;

    internal static GameObject[] Prefabs()
    {
        // Returns the cached array, or null after a failure or before the prefab manager exists.
        if (_prefabs != null || _failed || PrefabManager.Instance == null)
        {
            return _prefabs;
        }

        GameObject sword = PrefabManager.Instance.GetPrefab("skeleton_sword2");
        GameObject bow = PrefabManager.Instance.GetPrefab("skeleton_bow");
        // Missing base prefabs do not set _failed, so a later call tries again.
        if (PrefabManager.Instance.GetPrefab("Skeleton_Friendly") == null || sword == null || bow == null)
        {
            return null;
        }

        try
        {
            // The array order must match the role index, because Spawn picks prefabs[role] and
            // Make tints with Tints[role].
            _prefabs = new[]
            {
                Make(SwordPrefab, sword, 0, "$enemy_quaveto_servant_sword"),
                Make(ArcherPrefab, bow, 1, "$enemy_quaveto_servant_archer"),
            };
        }
        catch (Exception ex)
        {
            // From now on every call returns null without trying to build again.
            _failed = true;
            _prefabs = null;
            Log.LogError("QUAVETO: the blood mage's servants failed. " + ex);
        }

        return _prefabs;
    }

    /// <summary>
    /// Clones the friendly skeleton under the given name and fits it with the given weapon. Throws
    /// when the clone has no Humanoid, and Prefabs catches that.
    /// </summary>
    private static GameObject Make(string name, GameObject weapon, int role, string token)
    {
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, "Skeleton_Friendly");
        Humanoid humanoid = prefab != null ? prefab.GetComponent<Humanoid>() : null;
        if (humanoid == null)
        {
            throw new InvalidOperationException("no Humanoid on " + name);
        }

        humanoid.m_name = token;
        // With no default items, shields or sets and a one-element random weapon list, the given
        // weapon is the only gear the servant spawns with.
        humanoid.m_defaultItems = Array.Empty<GameObject>();
        humanoid.m_randomWeapon = new[] { weapon };
        humanoid.m_randomShield = Array.Empty<GameObject>();
        humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();

        // They drop nothing.
        CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.m_drops = new List<CharacterDrop.Drop>();
        }

        // Nobody commands them; they are unsummoned when the mage is far away or logged out.
        Tameable tameable = prefab.GetComponent<Tameable>();
        if (tameable != null)
        {
            tameable.m_commandable = false;
            tameable.m_unsummonDistance = 250f;
            tameable.m_unsummonOnOwnerLogoutSeconds = 10f;
        }

        prefab.transform.localScale *= 1.15f;

        // Let them attack often.
        MonsterAI ai = prefab.GetComponent<MonsterAI>();
        if (ai != null)
        {
            // Only lowers the interval, never raises it; the actual strike pace is set per weapon
            // by ServantBody through AttackInterval.
            ai.m_minAttackInterval = Mathf.Min(ai.m_minAttackInterval, 0.5f);
        }

        // Each material that has _Color is replaced by a new copy with the tinted color, and the
        // copy is written into the clone's renderer.
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null && materials[i].HasProperty("_Color"))
                {
                    materials[i] = new Material(materials[i]) { color = materials[i].color * Tints[role] };
                }
            }

            renderer.sharedMaterials = materials;
        }

        // ServantBody takes its Role from the prefab name, so the names given here must equal
        // SwordPrefab and ArcherPrefab.
        prefab.AddComponent<ServantBody>();
        PrefabManager.Instance.AddPrefab(prefab);
        return prefab;
    }

    /// <summary>
    /// Registers the taunt status effect only once. Its duration is MageTalents.GuardSeconds, and
    /// Guard applies it through its name hash.
    /// </summary>
    internal static void RegisterTaunt(Sprite icon)
    {
        if (_taunt != null)
        {
            return;
        }

        TauntEffect effect = ScriptableObject.CreateInstance<TauntEffect>();
        effect.name = "SE_QUAVETO_ServantTaunt";
        effect.m_name = "$se_quaveto_taunted";
        effect.m_icon = icon;
        effect.m_ttl = MageTalents.GuardSeconds;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
        _taunt = effect;
    }

    /// <summary>0: the sword servant, 1: the archer, -1: not a servant.</summary>
    internal static int RoleOf(Character character)
    {
        ServantBody body = character != null ? character.GetComponent<ServantBody>() : null;
        return body != null ? body.Role : -1;
    }

    /// <summary>
    /// Null when the character has no network view or the view is not valid.
    /// </summary>
    private static ZDO ZdoOfBody(Character character)
    {
        ZNetView nview = character != null ? character.GetComponent<ZNetView>() : null;
        return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }

    /// <summary>The reference power of the equipped ability weapon.</summary>
    internal static float Power(Player player)
    {
        // Returns 0 without an ability weapon; otherwise the product of the biome reference, the
        // base weapon factor and the level factor for the weapon's quality.
        AbilityClass ability = Abilities.Equipped(player, out ItemDrop.ItemData weapon);
        if (ability == null)
        {
            return 0f;
        }

        int biome = ability.BiomeTier(weapon.m_quality);
        return ability.ReferenceForBiome(biome) * ArmorLevels.WeaponBaseFactor(biome)
            * Abilities.LevelFactor(ability, weapon.m_quality);
    }

    /// <summary>The stars from the blood magic skill: one every SkillPerStar levels, capped at MostStars.</summary>
    internal static int Stars(Player player)
    {
        // Example with 20 levels per star: skill 47 gives 47/20 + 0.001 = 2.351, so 2 stars; skill
        // 60 gives 3. The 0.001 keeps an exact multiple from flooring one star short. A per-star
        // value of 0 or less gives 0.
        float per = Numbers?.SkillPerStar ?? 20f;
        return Mathf.Clamp(per > 0f ? Mathf.FloorToInt(player.GetSkillLevel(Skills.SkillType.BloodMagic) / per + 0.001f) : 0,
            0, Numbers?.MostStars ?? 5);
    }

    /// <summary>The health and damage a servant of the given role gets.</summary>
    internal static void Stats(Player player, int role, float share, out float health, out float hit, out int stars)
    {
        // Example: 2 stars at 15% gives a factor of 1.3, with no bonds or summon boost. A sword
        // servant with share 1 then gets 2500 * 1.3 = 3250 health, and 130 hit against a weapon
        // damage of 100. The owner-health part is added after the factor, so the factor does not
        // scale it. Both results are at least 1.
        stars = Stars(player);
        float factor = (1f + (Numbers?.StarPercent ?? 15f) * stars / 100f) * (1f + MageTalents.BondsPercent / 100f)
            * (1f + SummonBoost.Percent(player) / 100f);
        float baseHealth = role == 0 ? Numbers?.SwordBaseHealth ?? 2500f : Numbers?.ArcherBaseHealth ?? 2500f;
        float ownerHealth = player != null ? player.GetMaxHealth() * (Numbers?.PlayerHealthPercent ?? 0f) / 100f : 0f;
        health = Mathf.Max(1f, share * (baseHealth * factor + ownerHealth));
        float percent = role == 0 ? Numbers?.SwordDamagePercent ?? 100f : Numbers?.ArcherDamagePercent ?? 100f;
        hit = Mathf.Max(1f, share * MageNumbers.WeaponDamage(player) * percent / 100f * factor);
    }

    /// <summary>The wait between strikes, shortened by haste.</summary>
    internal static float AttackInterval(Character character, int role)
    {
        // Example: the sword's 1.3 s with a stored haste of 1.25 gives 1.04 s.
        float basePace = role == 0 ? Numbers?.SwordAttackInterval ?? 1.3f : Numbers?.ArcherAttackInterval ?? 1.5f;
        return basePace / Haste(character);
    }

    /// <summary>
    /// Returns null if the prefabs or ZNet are unavailable, or if the instance has no valid view or
    /// Character. When health is above 0, the given health and hit replace the computed stats; a
    /// seconds value of 0 leaves the servant with no expiry.
    /// </summary>
    internal static Character Spawn(Player player, int role, Vector3 at, long gen, float seconds,
        float health = 0f, float hit = 0f)
    {
        GameObject[] prefabs = Prefabs();
        if (prefabs == null || ZNet.instance == null)
        {
            return null;
        }

        // Faces the player's flattened forward; when that is nearly vertical, it falls back to
        // world forward.
        Vector3 forward = player.transform.forward;
        forward.y = 0f;
        GameObject instance = UnityEngine.Object.Instantiate(prefabs[role], at,
            Quaternion.LookRotation(forward.sqrMagnitude > 0.01f ? forward : Vector3.forward));
        ZNetView nview = instance.GetComponent<ZNetView>();
        Character character = instance.GetComponent<Character>();
        if (nview == null || !nview.IsValid() || character == null)
        {
            return null;
        }

        ZDO zdo = nview.GetZDO();
        zdo.Set(ZdoOf, player.GetPlayerID());
        zdo.Set(ZdoGen, gen);
        zdo.Set("quaveto_affix", -1);
        if (seconds > 0f)
        {
            // Example: 30 seconds adds 300,000,000 ticks to the current network time.
            zdo.Set(ZdoUntil, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(seconds).Ticks);
        }

        // The stats are written right away, so the servant starts at full strength.
        Refresh(player, character, role, true, health, hit);
        // Refresh changed the maximum, so health is set to the new maximum.
        character.SetHealth(character.GetMaxHealth());
        character.GetComponent<Tameable>()?.Command(player);
        AbilityFx.Play(at, Quaternion.identity, new[] { "fx_summon_skeleton_spawn" });
        return character;
    }

    /// <summary>
    /// Only the owner of the body writes. With a fixed health above 0, the stats are not recomputed
    /// and stars stays 0, so the level is 1. Talent values are written on every call, so a talent
    /// change reaches live servants within two seconds.
    /// </summary>
    private static void Refresh(Player player, Character character, int role, bool fresh,
        float fixedHealth = 0f, float fixedHit = 0f)
    {
        ZNetView nview = character.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
        {
            return;
        }

        ZDO zdo = nview.GetZDO();
        float health = fixedHealth;
        float hit = fixedHit;
        int stars = 0;
        if (fixedHealth <= 0f)
        {
            Stats(player, role, 1f, out health, out hit, out stars);
        }

        zdo.Set(ZdoHit, hit);
        zdo.Set(ZdoExtra, role == 0 ? MageTalents.EmpowerFrost : MageTalents.EmpowerPoison);
        zdo.Set(ZdoGuard, MageTalents.BoneArmorPercent);
        zdo.Set(ZdoHaste, 1f + MageTalents.FrenzyPercent / 100f);
        zdo.Set(ZdoHel, MageTalents.HelMark);

        // The level shows the stars.
        if (fresh || character.GetLevel() != stars + 1)
        {
            Plugin.SetRolledLevel(character, stars + 1);
        }

        float maxHealth = character.GetMaxHealth();
        // Keeps the health fraction. Example: 1625 of 3250 is 0.5, so a new maximum of 3900 leaves
        // 1950. Changes of 0.5 or less are ignored unless the servant is fresh.
        if (fresh || Mathf.Abs(maxHealth - health) > 0.5f)
        {
            float fraction = maxHealth > 0f ? Mathf.Clamp01(character.GetHealth() / maxHealth) : 1f;
            zdo.Set("quaveto_fixedMaxHealth", health);
            character.SetMaxHealth(health);
            character.SetHealth(health * fraction);
        }
    }

    /// <summary>
    /// Servants are kept only for the Mage class with at least one rank in the Servants talent.
    /// </summary>
    private static bool Wanted => ClassTalents.Active?.Class?.Id == "Mage"
        && ClassTalents.RankOf("Servants") > 0;

    /// <summary>Two, and two more for each two points of summon bonus, up to six.</summary>
    private static int Slots(Player player)
    {
        // Integer division: a summon bonus of 0–1 gives 2 slots, 2–3 gives 4, and 4 or more gives
        // 6. Even slots are sword servants and odd slots are archers.
        return 2 + 2 * Mathf.Min(2, LevelTree.SummonBonus(player) / 2);
    }

    /// <summary>
    /// Slots 2 and 3 get the base key plus "2", and slots 4 and 5 get the base key plus "3".
    /// </summary>
    private static string KeyOf(int slot) => slot < 2 ? Keys[slot] : Keys[slot % 2] + (slot / 2 + 1).ToString();

    private static Vector3 Spot(Player player, int slot)
    {
        // Passes -1.2 for even slots and +1.2 for odd slots, times the pair number: ±1.2 for slots
        // 0/1, ±2.4 for 2/3, ±3.6 for 4/5.
        return RaiseBombers.Near(player, (slot % 2 == 0 ? -1.2f : 1.2f) * (1 + slot / 2));
    }

    private static long GenOf(Player player, int slot)
    {
        // Gives 0, meaning an empty slot, when there is no custom data, the key is missing or its
        // value does not parse.
        return player.m_customData != null && player.m_customData.TryGetValue(KeyOf(slot), out string value)
            && long.TryParse(value, out long gen) ? gen : 0L;
    }

    private static void SetGen(Player player, int slot, long gen)
    {
        if (player.m_customData == null)
        {
            return;
        }

        // Zero is never stored; clearing removes the key, so GenOf reads the slot as empty.
        if (gen == 0L)
        {
            player.m_customData.Remove(KeyOf(slot));
        }
        else
        {
            player.m_customData[KeyOf(slot)] = gen.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private static bool Wants(Player player, int slot)
    {
        // A slot needs raising when it has no generation or its last seen body is dead.
        return GenOf(player, slot) == 0L || (Seen[slot] != null && Seen[slot].IsDead());
    }

    /// <summary>Whether any slot needs a servant; tells the player when none does.</summary>
    internal static bool AnyToRaise(Player player)
    {
        // Returns false without a message when the prefabs cannot be built.
        if (Prefabs() == null)
        {
            return false;
        }

        for (int slot = Slots(player) - 1; slot >= 0; slot--)
        {
            if (Wants(player, slot))
            {
                return true;
            }
        }

        player.Message(MessageHud.MessageType.Center, Levels.L("Your servants already stand by you.",
            "Ваши прислужники и так рядом."));
        return false;
    }

    internal static void RaiseDead(Player player)
    {
        // Raises every slot within the current count that Wants reports as needing a servant.
        for (int slot = 0, slots = Slots(player); slot < slots; slot++)
        {
            if (Wants(player, slot))
            {
                Raise(player, slot);
            }
        }
    }

    /// <summary>
    /// Starts a summoning cast with the skeleton staff's attack animation, falling back to
    /// "staff_summon". It uses a projectile attack with zero projectiles per burst, and the release
    /// callback is handed to AbilityRelease.Start. Returns false if the weapon has no attack, the
    /// bronze spear projectile prefab is missing or the start is refused.
    /// </summary>
    internal static bool Cast(Player player, Action<Player> release)
    {
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        GameObject telegraphPrefab = PrefabManager.Instance?.GetPrefab("bronzespear_projectile");
        if (weapon?.m_shared?.m_attack == null || telegraphPrefab == null)
        {
            return false;
        }

        ItemDrop.ItemData.SharedData staff = PrefabManager.Instance.GetPrefab("StaffSkeleton")?
            .GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        string animation = staff?.m_attack != null && !string.IsNullOrEmpty(staff.m_attack.m_attackAnimation)
            ? staff.m_attack.m_attackAnimation : "staff_summon";
        Attack template = MeleeRunner.Template(weapon, animation, 1);
        template.m_attackType = Attack.AttackType.Projectile;
        template.m_attackProjectile = telegraphPrefab;
        template.m_projectiles = 0;
        template.m_projectileBursts = 1;
        template.m_perBurstResourceUsage = true;
        template.m_consumeItem = false;
        template.m_useCharacterFacing = false;
        if (!AbilityRelease.Start(player, template, weapon, 1f, release, true))
        {
            return false;
        }

        AbilityFx.Play(player.transform.position, player.transform.rotation, new[] { "fx_summon_skeleton" });
        return true;
    }

    private static bool Raise(Player player, int slot)
    {
        // A new generation every raising, so an old body is never taken for the one just raised.
        long gen = DateTime.UtcNow.Ticks + slot;
        // Slot servants are spawned with 0 seconds, so they never expire on their own; the slot
        // number is added to the generation so slots raised in the same tick still differ.
        Character character = Spawn(player, slot % 2, Spot(player, slot), gen, 0f);
        if (character == null)
        {
            return false;
        }

        SetGen(player, slot, gen);
        Seen[slot] = character;
        SeenDistance[slot] = 0f;
        return true;
    }

    /// <summary>
    /// Runs every half second for the local player. It detects jumps, dismisses servants when they
    /// are not wanted, and otherwise keeps each slot and tries Guard.
    /// </summary>
    private static void Keep(Player player)
    {
        if (_for != player)
        {
            _for = player;
            Array.Clear(Seen, 0, MaxSlots);
            _activeSince = -1f;
            _settledSince = Time.time;
            _lastPosition = player.transform.position;
        }

        Vector3 position = player.transform.position;
        bool jumped = player.IsTeleporting() || Vector3.Distance(position, _lastPosition) > 40f;
        _lastPosition = position;
        if (jumped)
        {
            _settledSince = Time.time;
        }

        if (!Wanted || player.IsDead() || Prefabs() == null)
        {
            _activeSince = -1f;
            // Dismiss leaves the stored generations in place, so this repeats every two seconds
            // while any remains. When Keep turns active again, those slots are raised anew.
            if (Time.time >= _nextStats && AnyKept(player))
            {
                _nextStats = Time.time + 2f;
                Dismiss(player);
            }

            return;
        }

        if (_activeSince < 0f)
        {
            _activeSince = Time.time;
        }

        // The stats are refreshed every two seconds.
        bool refresh = Time.time >= _nextStats;
        if (refresh)
        {
            _nextStats = Time.time + 2f;
        }

        Character[] bodies = Find(player);
        int slots = Slots(player);
        // Loops over all six slots. Slots beyond the current count lose their generation here, so
        // KeepSlot unsummons their bodies.
        for (int slot = 0; slot < MaxSlots; slot++)
        {
            if (slot >= slots && GenOf(player, slot) != 0L)
            {
                SetGen(player, slot, 0L);
            }

            KeepSlot(player, slot, bodies[slot], jumped, refresh);
        }

        // Runs after the slots, so Seen[0] holds the current sword servant.
        Guard(player);
        if (HelMarks.Count > 64)
        {
            PruneMarks();
        }
    }

    private static bool AnyKept(Player player)
    {
        for (int slot = 0; slot < MaxSlots; slot++)
        {
            if (GenOf(player, slot) != 0L)
            {
                return true;
            }
        }

        return false;
    }

    private static int SlotOf(Player player, int role, long gen)
    {
        // Searches only slots of the matching parity: 0, 2 and 4 for swords, 1, 3 and 5 for
        // archers. Returns -1 when none matches.
        for (int slot = role; slot < MaxSlots; slot += 2)
        {
            if (gen == GenOf(player, slot))
            {
                return slot;
            }
        }

        return -1;
    }

    /// <summary>The player's living servants by slot; those that match no slot are unsummoned.</summary>
    private static Character[] Find(Player player)
    {
        // Skips dead bodies, non-servants, other owners and a generation of 0. A body with no
        // matching slot, or a second body for an already filled slot, is collected and then
        // unsummoned.
        Character[] bodies = new Character[MaxSlots];
        List<Character> extras = new();
        long owner = player.GetPlayerID();
        foreach (Character c in Character.GetAllCharacters())
        {
            int role = RoleOf(c);
            ZDO zdo = role < 0 || c.IsDead() ? null : ZdoOfBody(c);
            if (zdo == null || zdo.GetLong(ZdoOf, 0L) != owner)
            {
                continue;
            }

            long gen = zdo.GetLong(ZdoGen, 0L);
            if (gen == 0L)
            {
                continue;
            }

            int slot = SlotOf(player, role, gen);
            if (slot >= 0 && bodies[slot] == null)
            {
                bodies[slot] = c;
            }
            else
            {
                extras.Add(c);
            }
        }

        foreach (Character extra in extras)
        {
            Unsummon(extra);
        }

        return bodies;
    }

    /// <summary>
    /// Works through four cases: no generation, so unsummon; body present, so move it or refresh
    /// it; body lost near a settled player, so free the slot; otherwise re-raise after the delays.
    /// </summary>
    private static void KeepSlot(Player player, int slot, Character body, bool jumped, bool refresh)
    {
        if (GenOf(player, slot) == 0L)
        {
            Seen[slot] = null;
            if (body != null)
            {
                Unsummon(body);
            }

            return;
        }

        if (body != null)
        {
            Seen[slot] = body;
            SeenDistance[slot] = Vector3.Distance(body.transform.position, player.transform.position);
            // Servants farther than TeleportDistance (70 m by default) are moved back to their
            // spot rather than refreshed.
            if (SeenDistance[slot] > (Numbers?.TeleportDistance ?? 70f))
            {
                MoveTo(body, Spot(player, slot));
            }
            else if (refresh)
            {
                Refresh(player, body, slot % 2, false);
            }

            return;
        }

        if (Seen[slot] != null)
        {
            Seen[slot] = null;
            // A body that vanished within 60 m without a jump counts as lost, and the slot is
            // freed for RaiseDead. Example: after a teleport, jumped is true, so the slot keeps
            // its generation and is re-raised 3 s later; the old body, if it loads again, no
            // longer matches and Find unsummons it.
            if (!jumped && SeenDistance[slot] < 60f && Time.time - _settledSince > 1f)
            {
                SetGen(player, slot, 0L);
                return;
            }
        }

        if (Time.time - _activeSince > 4f && Time.time - _settledSince > 3f)
        {
            Raise(player, slot);
        }
    }

    /// <summary>
    /// Ownership is claimed first so this client writes the position. The transform, rigidbody and
    /// ZDO are all set, velocity is zeroed, and the spawn effect plays at both ends.
    /// </summary>
    private static void MoveTo(Character body, Vector3 at)
    {
        ZNetView nview = body.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        if (!nview.IsOwner())
        {
            nview.ClaimOwnership();
        }

        AbilityFx.Play(body.transform.position, Quaternion.identity, new[] { "fx_summon_skeleton_spawn" });
        body.transform.position = at;
        Rigidbody rigidbody = body.GetComponent<Rigidbody>();
        if (rigidbody != null)
        {
            rigidbody.position = at;
            rigidbody.linearVelocity = Vector3.zero;
        }

        nview.GetZDO().SetPosition(at);
        AbilityFx.Play(at, Quaternion.identity, new[] { "fx_summon_skeleton_spawn" });
    }

    /// <summary>
    /// Claims ownership, so this client owns the object it then destroys through ZNetScene.
    /// </summary>
    internal static void Unsummon(Character body)
    {
        ZNetView nview = body != null ? body.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        if (!nview.IsOwner())
        {
            nview.ClaimOwnership();
        }

        AbilityFx.Play(body.transform.position, Quaternion.identity, new[] { "vfx_skeleton_death", "sfx_skeleton_death" });
        ZNetScene.instance.Destroy(body.gameObject);
    }

    /// <summary>
    /// Clears Seen and unsummons every living servant of this player that has a generation. The
    /// bodies are collected before any is destroyed.
    /// </summary>
    private static void Dismiss(Player player)
    {
        Array.Clear(Seen, 0, MaxSlots);
        long owner = player.GetPlayerID();
        List<Character> bodies = new();
        foreach (Character c in Character.GetAllCharacters())
        {
            ZDO zdo = RoleOf(c) < 0 || c.IsDead() ? null : ZdoOfBody(c);
            if (zdo != null && zdo.GetLong(ZdoOf, 0L) == owner && zdo.GetLong(ZdoGen, 0L) != 0L)
            {
                bodies.Add(c);
            }
        }

        foreach (Character body in bodies)
        {
            Unsummon(body);
        }
    }

    /// <summary>
    /// Called by ServantBody when a servant it owns dies. Only the local player's own servants
    /// count, and the matching slot is freed so Wants reports it. A body whose generation matches
    /// no slot changes nothing.
    /// </summary>
    internal static void Died(Character body)
    {
        Player user = Player.m_localPlayer;
        ZDO zdo = ZdoOfBody(body);
        int role = RoleOf(body);
        if (user == null || zdo == null || role < 0 || zdo.GetLong(ZdoOf, 0L) != user.GetPlayerID())
        {
            return;
        }

        long gen = zdo.GetLong(ZdoGen, 0L);
        int slot = gen != 0L ? SlotOf(user, role, gen) : -1;
        if (slot >= 0)
        {
            SetGen(user, slot, 0L);
            Seen[slot] = null;
        }
    }

    /// <summary>
    /// Fires when the Guard talent is on, the slot 0 sword servant is alive, the cooldown is over
    /// and the taunt exists, and the player is at or below the health threshold. Example: 200 max
    /// health at 30% fires at 60 or less.
    /// </summary>
    private static void Guard(Player player)
    {
        Character guard = Seen[0];
        if (!MageTalents.Guard || guard == null || guard.IsDead() || Time.time < _guardReady
            || _taunt == null || player.GetHealth() > player.GetMaxHealth() * MageTalents.GuardHealthPercent / 100f)
        {
            return;
        }

        // Moves the guard 1.5 m in front of the player, then hits each hostile character in
        // GuardRadius that is not a player or tamed. The hit carries only the taunt effect, with
        // the guard as attacker and no skill gain.
        _guardReady = Time.time + MageTalents.GuardCooldown;
        Vector3 at = player.transform.position + player.transform.forward * 1.5f;
        MoveTo(guard, at);
        Around.Clear();
        Character.GetCharactersInRange(player.transform.position, MageTalents.GuardRadius, Around);
        int hash = _taunt.NameHash();
        // Suppresses HitPatch for these hits; the finally block clears the flag even if a Damage
        // call throws.
        _striking = true;
        try
        {
            foreach (Character enemy in Around)
            {
                if (enemy == null || enemy.IsDead() || enemy.IsPlayer() || enemy.IsTamed()
                    || !BaseAI.IsEnemy(player, enemy))
                {
                    continue;
                }

                HitData hit = new() { m_point = enemy.GetCenterPoint(), m_dir = (enemy.transform.position - at).normalized,
                    m_statusEffectHash = hash, m_skillRaiseAmount = 0f };
                hit.SetAttacker(guard);
                enemy.Damage(hit);
            }
        }
        finally
        {
            _striking = false;
        }

        player.Message(MessageHud.MessageType.Center, Levels.L("Faithful Guard!", "Верный страж!"));
    }

    /// <summary>
    /// True while the current time is before the mark's end, looked up by the target's ZDO id.
    /// </summary>
    internal static bool HelMarked(Character target)
    {
        ZDO zdo = ZdoOfBody(target);
        return zdo != null && HelMarks.TryGetValue(zdo.m_uid, out float until) && Time.time < until;
    }

    private static void PruneMarks()
    {
        // Expired ids are gathered first, because a Dictionary cannot be changed while it is being
        // enumerated.
        List<ZDOID> spent = new();
        foreach (KeyValuePair<ZDOID, float> pair in HelMarks)
        {
            if (Time.time >= pair.Value)
            {
                spent.Add(pair.Key);
            }
        }

        foreach (ZDOID id in spent)
        {
            HelMarks.Remove(id);
        }
    }

    /// <summary>The Frenzy haste stored on a servant.</summary>
    internal static float Haste(Character character)
    {
        // Returns 1 for non-servants or a missing ZDO; never below 1, so haste can only shorten
        // the interval.
        ZDO zdo = RoleOf(character) >= 0 ? ZdoOfBody(character) : null;
        return zdo == null ? 1f : Mathf.Max(1f, zdo.GetFloat(ZdoHaste, 1f));
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    private static class KeeperPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's own FixedUpdate drives Keep, at most every 0.5 s.
            if (__instance != Player.m_localPlayer || Time.time < _nextTick)
            {
                return;
            }

            // Set before Keep runs, so a Keep that throws still waits for the next tick.
            _nextTick = Time.time + 0.5f;
            try
            {
                Keep(__instance);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the player's update keeps running.
                Log.LogWarning("QUAVETO: the blood mage's servants failed: " + ex.Message);
            }
        }
    }

    /// <summary>Servant strikes deal their stored damage and, with Hel's mark, mark what they hit.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class HitPatch
    {
        /// <summary>
        /// Runs before other prefixes, so they see the replaced damage. It applies only when the
        /// attacker is a servant other than the target, is not a player, and Guard is not striking.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, HitData hit)
        {
            Character attacker = _striking ? null : hit?.GetAttacker();
            int role = attacker != null && !attacker.IsPlayer() && attacker != __instance
                ? RoleOf(attacker) : -1;
            ZDO zdo = role < 0 ? null : ZdoOfBody(attacker);
            if (zdo == null)
            {
                return;
            }

            // Replaces the whole damage. Example: a stored hit of 130 with a 20% empower gives 130
            // slash plus 26 frost for a sword servant, or 130 pierce plus 26 poison for an archer.
            float hitDamage = zdo.GetFloat(ZdoHit, 10f);
            float extra = hitDamage * Mathf.Max(0f, zdo.GetFloat(ZdoExtra, 0f)) / 100f;
            hit.m_damage = role == 0
                ? new HitData.DamageTypes { m_slash = hitDamage, m_frost = extra }
                : new HitData.DamageTypes { m_pierce = hitDamage, m_poison = extra };

            Player user = Player.m_localPlayer;
            ZDO targetZdo = ZdoOfBody(__instance);
            // Marks the target only when the servant carries the Hel flag and belongs to the local
            // player; the mark lasts MageTalents.HelMarkSeconds.
            if (targetZdo != null && user != null && zdo.GetBool(ZdoHel, false) && zdo.GetLong(ZdoOf, 0L) == user.GetPlayerID())
            {
                HelMarks[targetZdo.m_uid] = Time.time + MageTalents.HelMarkSeconds;
            }
        }
    }

    /// <summary>Bone Armor: a part of every hit a servant takes is soaked.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class ArmorPatch
    {
        /// <summary>
        /// Scales every damage type of a hit a servant takes. Example: a stored 25 gives ×0.75, and
        /// any stored value above 90 is treated as 90.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || RoleOf(__instance) < 0)
            {
                return;
            }

            ZDO zdo = ZdoOfBody(__instance);
            float soaked = zdo != null ? Mathf.Clamp(zdo.GetFloat(ZdoGuard, 0f), 0f, 90f) : 0f;
            if (soaked > 0f)
            {
                hit.m_damage.Modify(1f - soaked / 100f);
            }
        }
    }
}

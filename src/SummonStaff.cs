/*
 * Builds summoning staves from vanilla donors and steers the creatures they raise through Harmony
 * patches. Setup runs in a fixed order: Bind reads the synced settings, PrepareMinion turns a
 * cloned creature into a tame minion that drops nothing, MakeSpawner clones the vanilla spawn
 * object around a new creature list, and FinishItem copies Dead Raiser's figures onto the staff
 * item and registers it. AttachForgeUpgrade can only act once ObjectDB exists. At runtime FamilyOf
 * sorts bodies by name prefix into "necro" or "dvergr", and only those bodies are touched by the
 * Follow, UpdateTarget and DoAttack patches, which keep them in a ring around their owner and drop
 * enemies outside the sense radius or the owner leash. Two UnsummonMaxInstances patches cap how
 * many stay alive, and the Families and Tuned caches are shared by every step and cleared
 * together.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace QUAVETO
{
    internal static class SummonStaff
    {
        /// <summary>
        /// FamilyOf matches bodies with StartsWith on these creature names, so an instance whose
        /// name has a suffix after the prefab name is still recognised.
        /// </summary>
        internal const string NecroStaff = "QUAVETO_StaffNecromancy";
        internal const string DvergrStaffPrefab = "QUAVETO_StaffDvergr";
        internal const string Swordsman = "QUAVETO_CharredSwordsman";
        internal const string Archer = "QUAVETO_CharredArcher";
        internal const string Rogue = "QUAVETO_DvergrRogue";
        internal const string Healer = "QUAVETO_DvergrHealer";
        /// <summary>
        /// StaffQuality passes these item name tokens, together with the staff prefab names, to
        /// Shared.BestQuality.
        /// </summary>
        internal const string NecroName = "$item_quaveto_necromancy";
        internal const string DvergrName = "$item_quaveto_dvergrstaff";

        /// <summary>
        /// MakeSpawner clones this vanilla object, and FinishItem hands the same name to
        /// RetargetSummon.
        /// </summary>
        internal const string VanillaSpawn = "staff_skeleton_spawn";
        /// <summary>
        /// The rest of the file reads these entries only through the clamped properties below, so
        /// an entry that is still null before Bind yields the default value.
        /// </summary>
        private static ConfigEntry<float> _sense, _leash, _inner, _outer, _hold, _aim, _eitr;
        private static ConfigEntry<int> _maxPerStaff;
        /// <summary>
        /// Each flag makes its error log only the first time a needed bound method is missing,
        /// instead of on every AI update.
        /// </summary>
        private static bool _missingAim;
        private static bool _missingMove;
        /// <summary>
        /// FamilyCapPatch.Postfix sets this flag while it unsummons extras. Any
        /// UnsummonMaxInstances postfix reached during that loop returns at once instead of
        /// starting a second trim.
        /// </summary>
        private static bool _trimming;

        /// <summary>
        /// The value is clamped again here even though Bind declares ranges. For example, an
        /// unbound _sense gives 15, and a stored 200 gives 80.
        /// </summary>
        private static float SenseRadius { get { return Clamp(_sense, 15f, 2f, 80f); } }
        private static float OwnerLeash { get { return Clamp(_leash, 20f, 2f, 120f); } }
        private static float InnerRadius { get { return Clamp(_inner, 5f, 1f, 30f); } }
        /// <summary>
        /// This value may be smaller than InnerRadius, so Slot and FollowPatch use Max(OuterRadius,
        /// InnerRadius) as the ring's outer edge.
        /// </summary>
        private static float OuterRadius { get { return Clamp(_outer, 8f, 1f, 40f); } }
        private static float HoldDistance { get { return Clamp(_hold, 1.25f, 0.2f, 4f); } }
        private static float FaceAngle { get { return Clamp(_aim, 12f, 1f, 45f); } }
        private static float EitrCost { get { return Clamp(_eitr, 100f, 0f, 500f); } }

        internal static void Bind(ConfigFile config)
        {
            // Every entry is synced. Until Bind runs, the properties fall back to their hard-coded
            // defaults.
            _sense = ConfigCategories.BindConfig(config, "Summons", "SenseRadius", 15f,
                "EN: How far a necromancy or dvergr summon notices an enemy, in" +
                " meters, measured from the summon. RU: На каком расстоянии прислужник посоха" +
                " некромантии или двергов замечает врага, в метрах от самого прислужника.",
                synced: true, order: 2,
                acceptableValues: new AcceptableValueRange<float>(2f, 80f));
            _leash = ConfigCategories.BindConfig(config, "Summons", "OwnerLeash", 20f,
                "EN: An enemy farther than this from the player is ignored. The summon" +
                " then returns to its spot. Meters. RU: Враг дальше этого расстояния от" +
                " игрока игнорируется. Прислужник после этого возвращается на место. В метрах.",
                synced: true, order: 3,
                acceptableValues: new AcceptableValueRange<float>(2f, 120f));
            // Tune skips any body already in Tuned, so clearing the set makes each summon take the
            // new view, hear and alert ranges on its next Follow or UpdateTarget call. The ring,
            // hold and aim settings need no such reset because they are read live.
            _sense.SettingChanged += (_, __) => Tuned.Clear();
            _leash.SettingChanged += (_, __) => Tuned.Clear();
            _inner = ConfigCategories.BindConfig(config, "Summons", "FollowInner", 5f,
                "EN: Inner edge of the ring where idle summons stand, in meters from the player. RU: Внутренний край кольца, где прислужники стоят без боя, в метрах от игрока.",
                synced: true, order: 4,
                acceptableValues: new AcceptableValueRange<float>(1f, 30f));
            _outer = ConfigCategories.BindConfig(config, "Summons", "FollowOuter", 8f,
                "EN: Outer edge of that ring, in meters. If this is smaller than FollowInner," +
                " the inner edge is used. RU: Внешний край того же кольца, в метрах. Если" +
                " меньше FollowInner, берётся внутренний край.",
                synced: true, order: 5,
                acceptableValues: new AcceptableValueRange<float>(1f, 40f));
            _hold = ConfigCategories.BindConfig(config, "Summons", "FollowHold", 1.25f,
                "EN: How close a summon must be to its spot before it stops walking, in" +
                " meters. RU: Насколько близко прислужник должен подойти к своей точке, чтобы" +
                " остановиться, в метрах.",
                synced: true, order: 6,
                acceptableValues: new AcceptableValueRange<float>(0.2f, 4f));
            _aim = ConfigCategories.BindConfig(config, "Summons", "AimAngle", 12f,
                "EN: A ranged summon fires only when the enemy is inside this angle in" +
                " front of it, in degrees. RU: Дальний прислужник стреляет, только если враг" +
                " в этом угле перед ним, в градусах.",
                synced: true, order: 7,
                acceptableValues: new AcceptableValueRange<float>(1f, 45f));
            _eitr = ConfigCategories.BindConfig(config, "Summons", "EitrCost", 100f,
                "EN: Eitr spent on one cast of the necromancy staff or the dvergr staff." +
                " RU: Эйтр за одно применение посоха некромантии или посоха двергов.",
                synced: true, order: 8,
                acceptableValues: new AcceptableValueRange<float>(0f, 500f));
            // A new cost is written straight into both staff prefabs, so staves that already exist
            // pick it up without re-registering.
            _eitr.SettingChanged += (_, __) => ApplyEitrCosts();

            // The upper bound is ForgeQualityCap (100), the same value AttachForgeUpgrade uses as
            // the floor for the staves' maximum quality.
            _maxPerStaff = ConfigCategories.BindConfig(config, "Summons", "MaxPerStaff", 8,
                "EN: Most summons alive at once from one kind of staff, whatever its level:" +
                " the necromancy, dvergr and archer staves (quality x SummonsPerQuality) and" +
                " the vanilla staves whose level sets the count (Dead Raiser). Forge levels up" +
                " to the tier caps (40-45) would otherwise allow 40 and more." +
                " RU: Наибольшее число живых призванных с одного вида посоха при любом его" +
                " уровне: посохи некромантии, двергов и лучников (качество x SummonsPerQuality)" +
                " и ванильные посохи, у которых число зависит от уровня (Воскрешатель). Иначе" +
                " уровни Кузницы до предела тира (40–45) дали бы 40 и больше.",
                synced: true, order: 9,
                acceptableValues: new AcceptableValueRange<int>(1, ForgeQualityCap));
        }

        /// <summary>
        /// Falls back to 8 before Bind runs and never returns less than 1.
        /// </summary>
        internal static int MaxPerStaff { get { return Math.Max(1, _maxPerStaff != null ? _maxPerStaff.Value : 8); } }

        /// <summary>Cap on living summons for one cast: quality times summons per quality, capped by MaxPerStaff.</summary>
        internal static int LivingCap(string family, int quality)
        {
            // Any family other than "dvergr" uses the necromancy rate. For example, quality 3 with
            // 2 per quality gives 6 (under a cap of 8), quality 5 gives 10, which is cut to 8, and
            // quality 0 counts as 1.
            int perQuality = family == "dvergr"
                ? DvergrStaff.SummonsPerQuality
                : NecromancyStaff.SummonsPerQuality;
            return Math.Min(Math.Max(1, quality) * Math.Max(1, perQuality), MaxPerStaff);
        }

        private static float Clamp(ConfigEntry<float> entry, float fallback, float min, float max)
        {
            // A null entry uses the fallback, and the result is always kept inside min and max.
            return UnityEngine.Mathf.Clamp(entry != null ? entry.Value : fallback, min, max);
        }

        internal static bool HasDonorPrefabs()
        {
            // All four donors must already be registered before any staff or creature can be
            // cloned from them.
            return PrefabManager.Instance.GetPrefab("StaffClusterbomb") != null
                && PrefabManager.Instance.GetPrefab("StaffSkeleton") != null
                && PrefabManager.Instance.GetPrefab("Skeleton_Friendly") != null
                && PrefabManager.Instance.GetPrefab(VanillaSpawn) != null;
        }

        /// <summary>Every name present, logging the first missing one.</summary>
        internal static bool HasPrefabs(params string[] names)
        {
            // Stops at the first missing name, so only that one is logged. An empty list returns
            // true.
            foreach (string name in names)
            {
                if (PrefabManager.Instance.GetPrefab(name) == null)
                {
                    Shared.Log.LogWarning("QUAVETO: waiting for prefab " + name);
                    return false;
                }
            }
            return true;
        }

        internal static GameObject Clone(string prefabName, string source)
        {
            // On failure the clone is still returned as null after logging, so callers must check
            // it.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            if (clone == null)
            {
                Shared.Log.LogError("QUAVETO: failed to clone " + source + " into " + prefabName);
            }
            return clone;
        }

        /// <summary>Gives a cloned creature the friendly one's faction and tame data,
        /// its own name, summon tuning and no drops.</summary>
        internal static bool PrepareMinion(GameObject creature, GameObject friendly, string nameToken)
        {
            // Returns false and changes nothing when either object lacks a Character component.
            Character minion = creature != null ? creature.GetComponent<Character>() : null;
            Character template = friendly != null ? friendly.GetComponent<Character>() : null;
            if (minion == null || template == null)
            {
                return false;
            }
            // The name token, the faction taken from the friendly template and the cleared boss
            // flag are written onto the clone's own Character.
            minion.m_name = nameToken;
            minion.m_faction = template.m_faction;
            minion.m_boss = false;
            // CopyTame must run before Tune so the clone already carries a Tameable and the tamed
            // flag.
            CopyTame(friendly, creature);

            // Tune acts only when FamilyOf recognises the clone's name, so a creature whose name
            // does not start with one of the four creature constants is left untuned here.
            Tune(creature);
            CharacterDrop drops = creature.GetComponent<CharacterDrop>();
            if (drops != null)
            {
                // An empty drop list is written rather than removing the component, so a killed
                // summon drops nothing.
                drops.m_drops = new List<CharacterDrop.Drop>();
            }
            return true;
        }

        /// <summary>Registers each creature as a prefab once.</summary>
        internal static void AddPrefabs(params GameObject[] creatures)
        {
            foreach (GameObject creature in creatures)
            {
                // AddedBodies is keyed by name, so a second object with an already registered name
                // is skipped.
                if (creature != null && AddedBodies.Add(creature.name))
                {
                    PrefabManager.Instance.AddPrefab(creature);
                }
            }
        }

        /// <summary>A vanilla spawn staff cloned with its list replaced.</summary>
        internal static GameObject MakeSpawner(string prefabName, GameObject[] creatures)
        {
            // The creatures are registered before the spawner that refers to them.
            AddPrefabs(creatures);
            GameObject staff = PrefabManager.Instance.CreateClonedPrefab(prefabName, VanillaSpawn);
            SpawnAbility ability = staff != null ? staff.GetComponent<SpawnAbility>() : null;
            if (ability == null)
            {
                Shared.Log.LogError("QUAVETO: " + VanillaSpawn + " has no SpawnAbility.");
                return null;
            }

            // Each cast spawns exactly one creature from this list. The instance limit comes from
            // the weapon's level and is later clamped by the UnsummonMaxInstances patches.
            ability.m_spawnPrefab = creatures;
            ability.m_minToSpawn = 1;
            ability.m_maxToSpawn = 1;
            ability.m_setMaxInstancesFromWeaponLevel = true;
            ability.m_commandOnSpawn = true;
            // The staff is registered only after every spawn field has been set.
            PrefabManager.Instance.AddPrefab(staff);
            return staff;
        }

        internal static bool FinishItem(Jotunn.Entities.CustomItem custom, GameObject spawner, string nameToken, string descriptionToken, Action<float[], int, int> recolorIcon = null)
        {
            // Fails with a log and registers nothing if the staff, its shared data, Dead Raiser's
            // shared data or the spawner is missing.
            ItemDrop drop = custom != null ? custom.ItemDrop : null;
            ItemDrop deadRaiser = PrefabManager.Instance.GetPrefab("StaffSkeleton")?.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData?.m_shared == null
                || deadRaiser == null || deadRaiser.m_itemData?.m_shared == null || spawner == null)
            {
                Shared.Log.LogError("QUAVETO: staff or Dead Raiser has no item data.");
                return false;
            }

            // The copy comes before RetargetSummon because CopyMembers overwrites every public
            // attack field, which would undo any change RetargetSummon had already made.
            ApplyDeadRaiserStats(drop, deadRaiser, nameToken, descriptionToken);
            StaffIcons.Apply(drop, recolorIcon, drop.gameObject != null ? drop.gameObject.name : nameToken);

            // The primary attack is tried first, and the secondary only if the primary returns
            // false. If both fail, the error is logged but the item is still registered.
            if (!Shared.RetargetSummon(drop.m_itemData.m_shared.m_attack, spawner, VanillaSpawn)
                && !Shared.RetargetSummon(drop.m_itemData.m_shared.m_secondaryAttack, spawner, VanillaSpawn))
            {
                Shared.Log.LogError("QUAVETO: Dead Raiser attack has no projectile to retarget.");
            }
            if (!ItemManager.Instance.AddItem(custom))
            {
                Shared.Log.LogError("QUAVETO: failed to register " + (drop.gameObject != null ? drop.gameObject.name : nameToken));
                return false;
            }
            return true;
        }

        /// <summary>Copies Dead Raiser's upgrade figures onto the staff and puts Dead
        /// Raiser's upgrader requirement into the staff's recipe.</summary>
        internal static void AttachForgeUpgrade(string prefabName)
        {
            // Without ObjectDB the method returns silently, so it has to run again once the items
            // are loaded there.
            if (ObjectDB.instance == null)
            {
                return;
            }
            GameObject destination = ObjectDB.instance.GetItemPrefab(prefabName);
            GameObject source = ObjectDB.instance.GetItemPrefab("StaffSkeleton");
            ItemDrop drop = destination != null ? destination.GetComponent<ItemDrop>() : null;
            ItemDrop deadRaiser = source != null ? source.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData?.m_shared : null;
            ItemDrop.ItemData.SharedData template = deadRaiser != null ? deadRaiser.m_itemData?.m_shared : null;
            if (shared == null || template == null)
            {
                return;
            }

            shared.m_upgradeChance = template.m_upgradeChance;
            shared.m_breakChance = template.m_breakChance;
            shared.m_successUpgradeSteps = template.m_successUpgradeSteps;
            // Takes the largest of the staff's own cap, Dead Raiser's cap and ForgeQualityCap. For
            // example, 4, 4 and 100 give 100.
            shared.m_maxQuality = Math.Max(shared.m_maxQuality, Math.Max(template.m_maxQuality, ForgeQualityCap));

            Recipe deadRecipe = ObjectDB.instance.GetRecipe(deadRaiser.m_itemData);
            Recipe recipe = ObjectDB.instance.GetRecipe(drop.m_itemData);
            Piece.Requirement upgrader = null;
            // Only the first upgrader requirement with an item in Dead Raiser's recipe is used. If
            // there is none, or the staff has no recipe, the recipe is left unchanged.
            if (deadRecipe?.m_resources != null)
            {
                foreach (Piece.Requirement resource in deadRecipe.m_resources)
                {
                    if (resource != null && resource.m_upgraderResource && resource.m_resItem != null)
                    {
                        upgrader = resource;
                        break;
                    }
                }
            }
            if (upgrader == null || recipe == null)
            {
                return;
            }

            // The new list keeps every non-null requirement that is not an upgrader and appends
            // one new copy of Dead Raiser's upgrader. Running the method twice therefore never
            // stacks upgrader entries.
            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            if (recipe.m_resources != null)
            {
                foreach (Piece.Requirement existing in recipe.m_resources)
                {
                    if (existing != null && !existing.m_upgraderResource)
                    {
                        resources.Add(existing);
                    }
                }
            }
            resources.Add(new Piece.Requirement
            {
                m_resItem = upgrader.m_resItem,
                m_amount = upgrader.m_amount,
                m_amountPerLevel = upgrader.m_amountPerLevel,
                m_recover = upgrader.m_recover,
                m_upgraderResource = true,
            });
            recipe.m_resources = resources.ToArray();
        }

        internal static void AddTexts(ValueTuple<string, string, string>[] texts) { Shared.AddTexts(texts); }

        private static void CopyTame(GameObject from, GameObject to)
        {
            // The private m_tamed flag is set through reflection whether or not a Tameable gets
            // copied afterwards.
            FieldInfo tamedField = AccessTools.Field(typeof(Character), "m_tamed");
            Character character = to.GetComponent<Character>();
            if (tamedField != null && character != null)
            {
                tamedField.SetValue(character, true);
            }

            Tameable source = from.GetComponent<Tameable>();
            // If the target already has a Tameable, none of its fields are overwritten.
            if (source == null || to.GetComponent<Tameable>() != null)
            {
                return;
            }

            Tameable copy = to.AddComponent<Tameable>();
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (FieldInfo field in typeof(Tameable).GetFields(all))
            {
                if (field.IsStatic)
                {
                    continue;
                }
                Type type = field.FieldType;
                // Only string, primitive and enum fields are copied. Struct, array and object
                // references, such as effect lists, keep the defaults set by AddComponent.
                if (type == typeof(string) || type.IsPrimitive || type.IsEnum)
                {
                    field.SetValue(copy, field.GetValue(source));
                }
            }
        }

        /// <summary>Every gameplay figure the staff inherits from the Dead Raiser
        /// staff, keeping its own icons, name and description.</summary>
        private static void ApplyDeadRaiserStats(ItemDrop destination, ItemDrop source, string nameToken, string descriptionToken)
        {
            // Every public instance field of the shared data is copied by assignment except the
            // five names listed, so reference-type values such as lists end up shared with Dead
            // Raiser's data.
            ItemDrop.ItemData.SharedData donor = source.m_itemData.m_shared;
            ItemDrop.ItemData.SharedData shared = destination.m_itemData.m_shared;
            Sprite[] iconCopy = shared.m_icons;
            foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.Name != "m_icons" && field.Name != "m_name" && field.Name != "m_description"
                    && field.Name != "m_attack" && field.Name != "m_secondaryAttack")
                {
                    field.SetValue(shared, field.GetValue(donor));
                }
            }
            // The attacks are copied field by field into the staff's own Attack objects, so the
            // eitr value written afterwards does not change Dead Raiser's attack.
            CopyMembers(donor.m_attack, shared.m_attack);
            CopyMembers(donor.m_secondaryAttack, shared.m_secondaryAttack);
            shared.m_icons = iconCopy;
            shared.m_name = nameToken;
            shared.m_description = descriptionToken;
            // Only the primary attack gets the configured eitr cost. The secondary attack keeps
            // the value copied from Dead Raiser.
            SetEitr(shared.m_attack, EitrCost);
        }

        /// <summary>Attack.m_attackEitr has shipped as both int and float across
        /// Valheim versions; a mismatched cast throws InvalidCastException.</summary>
        private static void SetEitr(Attack attack, float amount)
        {
            // If the field is missing, the attack is null or the field has any other type, nothing
            // is written. The int branch truncates, so 99.7 becomes 99.
            FieldInfo field = typeof(Attack).GetField("m_attackEitr");
            if (field == null || attack == null) { return; }
            if (field.FieldType == typeof(float)) { field.SetValue(attack, amount); }
            else if (field.FieldType == typeof(int)) { field.SetValue(attack, (int)amount); }
        }

        internal static void ApplyEitrCosts()
        {
            // Both staves share the one EitrCost setting.
            ApplyEitr(NecroStaff);
            ApplyEitr(DvergrStaffPrefab);
        }

        /// <summary>Costs resolve from the live prefab, or from the registered
        /// prefab while ObjectDB does not hold it.</summary>
        private static void ApplyEitr(string prefabName)
        {
            // The ObjectDB copy is preferred. The PrefabManager copy is the fallback when ObjectDB
            // is absent or does not hold the item.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null && PrefabManager.Instance != null)
            {
                prefab = PrefabManager.Instance.GetPrefab(prefabName);
            }
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null)
            {
                return;
            }
            SetEitr(drop.m_itemData.m_shared.m_attack, EitrCost);
        }

        private static void CopyMembers(object from, object to)
        {
            // Makes a shallow copy of public instance fields, and only when both objects have
            // exactly the same runtime type. Otherwise it does nothing.
            if (from == null || to == null || from.GetType() != to.GetType())
            {
                return;
            }
            foreach (FieldInfo field in from.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                field.SetValue(to, field.GetValue(from));
            }
        }

        private static string FamilyOf(GameObject body)
        {
            if (body == null)
            {
                return null;
            }
            // Results are cached by instance id, including null for unrecognised bodies, so each
            // body's name is checked only once.
            int id = body.GetInstanceID();
            string family;
            if (Families.TryGetValue(id, out family))
            {
                return family;
            }
            // At 4096 entries both caches are wiped before the new entry is added, which keeps
            // them bounded. Clearing Tuned as well means every summon is tuned again on its next
            // patched call.
            if (Families.Count >= MaxRemembered)
            {
                Families.Clear();
                Tuned.Clear();
            }
            string name = body.name;
            // Ordinal prefix tests: for example, "QUAVETO_DvergrRogue(Clone)" yields "dvergr",
            // while a name matching no prefix yields null.
            if (name.StartsWith(Swordsman, StringComparison.Ordinal) || name.StartsWith(Archer, StringComparison.Ordinal))
            {
                family = "necro";
            }
            else if (name.StartsWith(Rogue, StringComparison.Ordinal) || name.StartsWith(Healer, StringComparison.Ordinal))
            {
                family = "dvergr";
            }
            Families[id] = family;
            return family;
        }

        private static int StaffQuality(Player player, string family)
        {
            // A result below 1 is treated by the callers as "no staff quality known", and they
            // then keep the incoming limit.
            if (family == "dvergr")
            {
                return Shared.BestQuality(player, DvergrName, DvergrStaffPrefab, false);
            }
            return Shared.BestQuality(player, NecroName, NecroStaff, false);
        }

        private static TimeSpan SinceSpawned(Character character)
        {
            BaseAI ai = character != null ? character.GetComponent<BaseAI>() : null;
            // Returns zero when there is no AI or the method is not bound, so such a summon sorts
            // as the youngest and is unsummoned last.
            if (ai == null || SinceSpawnedMethod == null)
            {
                return TimeSpan.Zero;
            }
            return SinceSpawnedMethod.Invoke(ai);
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            // Measures horizontal distance only, ignoring height. For example, (0,0,0) to (3,10,4)
            // gives 5.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static void Tune(GameObject body)
        {
            // Each body is tuned once per entry in Tuned. Bodies that FamilyOf does not recognise
            // are never touched.
            if (FamilyOf(body) == null || !Tuned.Add(body.GetInstanceID()))
            {
                return;
            }
            BaseAI ai = body.GetComponent<BaseAI>();
            if (ai != null)
            {
                ai.m_passiveAggresive = false;
                // Only the sense and leash ranges come from config. The view angle, the zero roam
                // range and every MonsterAI value below are fixed.
                ai.m_viewRange = SenseRadius;
                ai.m_hearRange = SenseRadius;
                ai.m_viewAngle = 180f;
                ai.m_randomMoveRange = 0f;
            }
            MonsterAI monster = body.GetComponent<MonsterAI>();
            // A body with a BaseAI but no MonsterAI gets only the settings above.
            if (monster == null)
            {
                return;
            }
            monster.m_alertRange = OwnerLeash;
            // With a 2 m chase distance and hunting, fleeing and circling all turned off,
            // FollowPatch and the target patches decide where the summon goes.
            monster.m_maxChaseDistance = 2f;
            monster.m_attackPlayerObjects = false;
            monster.m_enableHuntPlayer = false;
            monster.m_fleeIfNotAlerted = false;
            monster.m_fleeIfHurtWhenTargetCantBeReached = false;
            monster.m_circleTargetInterval = 999f;
            monster.m_circulateWhileCharging = false;
            monster.m_circulateWhileChargingFlying = false;
        }

        private static bool EnemyInReach(MonsterAI monster, Character target)
        {
            if (monster == null || target == null || target.IsDead())
            {
                return false;
            }
            // Both tests must pass. With sense 15 and leash 20, an enemy 12 m from the summon but
            // 25 m from its owner is out of reach.
            if (FlatDistance(monster.transform.position, target.transform.position) > SenseRadius)
            {
                return false;
            }
            // If no follow target can be read, only the distance to the summon is checked.
            GameObject owner = FollowTargetMethod != null ? FollowTargetMethod.Invoke(monster) : null;
            if (owner != null && FlatDistance(owner.transform.position, target.transform.position) > OwnerLeash)
            {
                return false;
            }
            return true;
        }

        private static void DropTarget(MonsterAI monster)
        {
            if (monster == null)
            {
                return;
            }
            // Clears both the creature target and the static target, then sets the AI not alerted.
            // Any accessor that is not bound is skipped.
            if (TargetField != null)
            {
                TargetField.Invoke(monster) = null;
            }
            if (StaticTargetField != null)
            {
                StaticTargetField.Invoke(monster) = null;
            }
            AlertMethod?.Invoke(monster, false);
        }

        private static bool FacingTarget(BaseAI ai, Character target)
        {
            // If the aim methods are missing, the method reports that the summon is facing its
            // target, so ranged summons still fire.
            if (LookingMethod == null || LookAtMethod == null)
            {
                if (!_missingAim)
                {
                    _missingAim = true;
                    Shared.Log.LogError("QUAVETO: summon aim methods were not found.");
                }
                return true;
            }
            Vector3 point = target.transform.position;
            // Turns toward the target first and then tests the angle. A shot blocked in this call
            // can be allowed on a later call once the summon has turned.
            LookAtMethod.Invoke(ai, point);
            return LookingMethod.Invoke(ai, point, FaceAngle, false);
        }

        private static bool RangedWeapon(MonsterAI monster)
        {
            // A weapon counts as ranged when its primary attack has a projectile. A summon with no
            // current weapon counts as melee.
            Humanoid humanoid = monster != null ? monster.GetComponent<Humanoid>() : null;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            Attack attack = weapon != null && weapon.m_shared != null ? weapon.m_shared.m_attack : null;
            return attack != null && attack.m_attackProjectile != null;
        }

        /// <summary>A fixed spot in the ring around the owner, picked from the summon's id.</summary>
        private static Vector3 Slot(BaseAI ai, Vector3 owner)
        {
            // The seed comes from the network id's hash when there is a valid view, so the spot
            // stays the same from frame to frame. Without a valid view the instance id is used.
            int seed = ai.GetInstanceID();
            ZNetView view = ai.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                seed = view.GetZDO().m_uid.GetHashCode();
            }
            int hash = seed * 1103515245;
            // The low 16 bits set the angle and bits 16 to 23 set the radius. For example, a low
            // part of 16384 gives about π/2, which puts the spot on the owner's +x side, and with
            // a ring from 5 to 8, a radius byte of 0 gives 5 m and 255 gives 8 m.
            float angle = (hash & 65535) / 65535f * Mathf.PI * 2f;
            float outer = Mathf.Max(OuterRadius, InnerRadius);
            float radius = InnerRadius + ((hash >> 16) & 255) / 255f * (outer - InnerRadius);
            // The offset uses world axes, so the spot moves with the owner but does not turn with
            // the owner's facing.
            return owner + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);
        }

        // ---------------- limits and retaining ----------------

        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveToMethod =
            Shared.BindMethod<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
        /// <summary>
        /// Each of these bound delegates and field refs, MoveToMethod included, is checked for null
        /// before use, and the code falls back to vanilla behaviour or skips the step when one is
        /// missing.
        /// </summary>
        private static readonly Action<Tameable> UnSummonMethod =
            Shared.BindMethod<Action<Tameable>>(AccessTools.Method(typeof(Tameable), "UnSummon", Type.EmptyTypes));
        private static readonly Func<BaseAI, TimeSpan> SinceSpawnedMethod =
            Shared.BindMethod<Func<BaseAI, TimeSpan>>(AccessTools.Method(typeof(BaseAI), "GetTimeSinceSpawned", Type.EmptyTypes));
        private static readonly Func<MonsterAI, Character> TargetMethod =
            Shared.BindMethod<Func<MonsterAI, Character>>(AccessTools.Method(typeof(MonsterAI), "GetTargetCreature", Type.EmptyTypes));
        private static readonly Func<MonsterAI, GameObject> FollowTargetMethod =
            Shared.BindMethod<Func<MonsterAI, GameObject>>(AccessTools.Method(typeof(MonsterAI), "GetFollowTarget", Type.EmptyTypes));
        private static readonly Action<MonsterAI, bool> AlertMethod =
            Shared.BindMethod<Action<MonsterAI, bool>>(AccessTools.Method(typeof(MonsterAI), "SetAlerted", new[] { typeof(bool) }));
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetField =
            Shared.FieldRef<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticTargetField =
            Shared.FieldRef<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly Func<BaseAI, Vector3, float, bool, bool> LookingMethod =
            Shared.BindMethod<Func<BaseAI, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "IsLookingAt", new[] { typeof(Vector3), typeof(float), typeof(bool) }));
        private static readonly Action<BaseAI, Vector3> LookAtMethod =
            Shared.BindMethod<Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) }));
        private static readonly Action<BaseAI> StopMethod =
            Shared.BindMethod<Action<BaseAI>>(AccessTools.Method(typeof(BaseAI), "StopMoving", Type.EmptyTypes));

        /// <summary>
        /// AddedBodies holds registered creature names, Families maps instance ids to a family or
        /// null, and Tuned holds the ids that Tune has already adjusted.
        /// </summary>
        private static readonly HashSet<string> AddedBodies = new HashSet<string>();
        private static readonly Dictionary<int, string> Families = new Dictionary<int, string>();
        private static readonly HashSet<int> Tuned = new HashSet<int>();
        internal const int ForgeQualityCap = 100;
        private const int MaxRemembered = 4096;

        [HarmonyPatch(typeof(BaseAI), "Follow")]
        private static class FollowPatch
        {
            // Only the staves' own summons are handled here; everything else keeps
            // vanilla following.
            private static bool Prefix(BaseAI __instance, GameObject go, float dt)
            {
                // Returning true lets vanilla Follow run. That happens for bodies that are not
                // family summons, for a target still in reach, and when MoveTo is not bound.
                if (__instance == null || go == null || FamilyOf(__instance.gameObject) == null)
                {
                    return true;
                }
                Tune(__instance.gameObject);

                MonsterAI monster = __instance as MonsterAI;
                Character target = monster != null && TargetMethod != null ? TargetMethod.Invoke(monster) : null;
                if (EnemyInReach(monster, target))
                {
                    return true;
                }

                // An out-of-reach target is dropped before the summon walks back, so it stops
                // fighting and returns to its spot.
                if (target != null)
                {
                    DropTarget(monster);
                }
                if (MoveToMethod == null)
                {
                    if (!_missingMove)
                    {
                        _missingMove = true;
                        Shared.Log.LogError("QUAVETO: summon follow methods were not found.");
                    }
                    return true;
                }

                Vector3 owner = go.transform.position;
                Vector3 spot = Slot(__instance, owner);
                float distance = FlatDistance(__instance.transform.position, spot);
                // With hold 1.25 and a 5 to 8 m ring, a summon 0.9 m from its spot stops, one 3 m
                // away walks, and one 10 m away runs. The run test measures distance to the spot,
                // not to the owner.
                if (distance <= HoldDistance)
                {
                    StopMethod?.Invoke(__instance);
                    return false;
                }
                bool run = distance > Mathf.Max(OuterRadius, InnerRadius);
                MoveToMethod.Invoke(__instance, dt, spot, HoldDistance, run);
                return false;
            }
        }

        /// <summary>UpdateTarget re-picks from the whole area and ignores follow
        /// distance. This drops any target out of the summon's reach.</summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class TargetPatch
        {
            private static void Postfix(MonsterAI __instance)
            {
                // Tune also runs here, so a summon gets tuned even if its first patched call is
                // UpdateTarget rather than Follow.
                if (__instance == null || FamilyOf(__instance.gameObject) == null)
                {
                    return;
                }
                Tune(__instance.gameObject);
                // Walls and pieces are StaticTargets; without this a summon stands
                // there attacking them.
                if (StaticTargetField != null)
                {
                    StaticTargetField.Invoke(__instance) = null;
                }
                // A creature target is dropped only when it fails EnemyInReach, whereas the static
                // target is cleared on every call.
                Character target = TargetMethod != null ? TargetMethod.Invoke(__instance) : null;
                if (target != null && !EnemyInReach(__instance, target))
                {
                    DropTarget(__instance);
                }
            }
        }

        /// <summary>No attack on a target out of reach, and no ranged shot before
        /// the summon faces its target.</summary>
        [HarmonyPatch(typeof(MonsterAI), "DoAttack")]
        private static class AttackPatch
        {
            private static bool Prefix(MonsterAI __instance, Character __0)
            {
                // __0 is DoAttack's first argument and is used as the target. Returning false
                // skips the attack.
                if (__instance == null || FamilyOf(__instance.gameObject) == null)
                {
                    return true;
                }
                // A null, dead or out-of-reach target is dropped and no attack is made.
                if (!EnemyInReach(__instance, __0))
                {
                    DropTarget(__instance);
                    return false;
                }
                // A ranged summon that is not yet facing its target skips only this attack and
                // keeps the target, so a later call can fire.
                if (RangedWeapon(__instance) && !FacingTarget(__instance, __0))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>Caps the living count of every UnsummonMaxInstances call at MaxPerStaff.</summary>
        [HarmonyPatch(typeof(Tameable), "UnsummonMaxInstances")]
        [HarmonyPriority(Priority.Last)]
        private static class StaffCapPatch
        {
            /// <summary>
            /// This prefix applies to every Tameable, vanilla staves included. Priority.Last runs
            /// it after the other prefixes, such as FamilyCapPatch's, so with the default setting a
            /// request for 40 goes ahead as 8.
            /// </summary>
            private static void Prefix(ref int maxInstances)
            {
                if (maxInstances > MaxPerStaff)
                {
                    maxInstances = MaxPerStaff;
                }
            }
        }

        /// <summary>For the staves' own summons the cap follows the owner's staff
        /// quality, and the oldest summons of the same owner and family beyond it
        /// are unsummoned.</summary>
        [HarmonyPatch(typeof(Tameable), "UnsummonMaxInstances")]
        private static class FamilyCapPatch
        {
            private static void Prefix(Tameable __instance, ref int maxInstances)
            {
                // Bodies not recognised by FamilyOf, and summons whose owner's staff quality is
                // below 1, keep the incoming limit.
                if (__instance == null)
                {
                    return;
                }
                string family = FamilyOf(__instance.gameObject);
                if (family == null)
                {
                    return;
                }
                int quality = StaffQuality(Shared.SummonOwner(__instance), family);
                if (quality < 1)
                {
                    return;
                }
                // LivingCap may exceed the incoming value, and StaffCapPatch then still clamps the
                // result to MaxPerStaff.
                maxInstances = LivingCap(family, quality);
            }

            /// <summary>Owner-only, since only the owner may unsummon.</summary>
            private static void Postfix(Tameable __instance, int maxInstances)
            {
                // Runs only on the network owner of the calling summon and only when the summon
                // has a follow name.
                if (_trimming || __instance == null || UnSummonMethod == null)
                {
                    return;
                }
                string family = FamilyOf(__instance.gameObject);
                if (family == null)
                {
                    return;
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }
                string follow = Shared.FollowName(__instance);
                if (string.IsNullOrEmpty(follow))
                {
                    return;
                }
                // This step finds the player by follow name, whereas the prefix uses
                // Shared.SummonOwner. When no quality is found, the limit falls back to
                // maxInstances.
                int quality = StaffQuality(Shared.FindPlayer(follow), family);
                int limit = quality > 0 ? LivingCap(family, quality) : maxInstances;
                if (limit < 1)
                {
                    return;
                }

                List<Character> living = new List<Character>();
                // Only summons returned by Character.GetAllCharacters are counted, and only those
                // of the same family, following the same name and carrying a Tameable.
                foreach (Character other in Character.GetAllCharacters())
                {
                    if (other == null || other.IsDead() || FamilyOf(other.gameObject) != family)
                    {
                        continue;
                    }
                    ZNetView otherView = other.GetComponent<ZNetView>();
                    if (otherView == null || !otherView.IsValid()
                        || otherView.GetZDO().GetString(ZDOVars.s_follow, "") != follow
                        || other.GetComponent<Tameable>() == null)
                    {
                        continue;
                    }
                    living.Add(other);
                }
                if (living.Count <= limit)
                {
                    return;
                }
                // Oldest out first. Ages are read once so the sort has a stable order.
                Dictionary<Character, TimeSpan> age = new Dictionary<Character, TimeSpan>(living.Count);
                foreach (Character creature in living)
                {
                    age[creature] = SinceSpawned(creature);
                }
                Character self = __instance.GetComponent<Character>();
                // Sorts the summons oldest first, and ties between two other summons return 0. For
                // example, with a limit of 6 and eight summons aged 30, 25, 20 and so on, the two
                // oldest, aged 30 and 25, are unsummoned.
                living.Sort((a, b) =>
                {
                    if (ReferenceEquals(a, b)) { return 0; }
                    int byAge = age[b].CompareTo(age[a]);
                    if (byAge != 0) { return byAge; }
                    // On equal ages the caller goes last.
                    if (ReferenceEquals(a, self)) { return 1; }
                    if (ReferenceEquals(b, self)) { return -1; }
                    return 0;
                });

                // The finally block resets the flag even if UnSummon throws, so later calls can
                // trim again.
                _trimming = true;
                try
                {
                    // Summons are removed from the front until the count equals the limit. A
                    // summon without a Tameable still counts as removed from the list.
                    while (living.Count > limit)
                    {
                        Character excess = living[0];
                        living.RemoveAt(0);
                        Tameable tamed = excess.GetComponent<Tameable>();
                        if (tamed != null)
                        {
                            UnSummonMethod.Invoke(tamed);
                        }
                    }
                }
                finally
                {
                    _trimming = false;
                }
            }
        }
    }
}

/*
 * Registers a summoning staff, built on the clusterbomb staff, whose cast spawns one tamed dvergr
 * chosen from a weighted prefab array. Bind creates the config entries and hooks their changes.
 * Register calls TryRegister once: it clones and prepares a rogue and a healer minion, builds the
 * spawner prefab from Roll, and finishes the item through the SummonStaff helpers. The minion
 * prefabs stay in fields, so ApplyRoll can rebuild the spawner's array when the healer percent
 * changes. EnsureRecipe flips the recipe flag and, while the staff is enabled, attaches the forge
 * upgrade.
 */
using HarmonyLib;
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Staff of Dvergr Summoning. One cast summons one dvergr, a rogue most of the time and a healer sometimes.
    /// How many may be alive at once equals the staff quality, one more per quality like the Dead Raiser.
    /// The Forge of Potential takes the same idol as for the Dead Raiser.
    /// </summary>
    internal static class DvergrStaff
    {
        /// <summary>
        /// ApplyRoll looks this prefab up again by name, first in PrefabManager and then in
        /// ZNetScene.
        /// </summary>
        private const string SpawnPrefab = "QUAVETO_StaffDvergr_spawn";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _perQuality;
        private static ConfigEntry<int> _healerPercent;

        /// <summary>
        /// True only after TryRegister succeeds; until then each Register call attempts a full
        /// build.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// The prepared minion prefabs, kept so ApplyRoll can rebuild the spawn array; both stay
        /// null until TryRegister has prepared them.
        /// </summary>
        private static GameObject _rogue;
        private static GameObject _healer;

        // How many of RollSlots casts are healers, the rest are rogues. The slots are the only thing that picks,
        // so the chance is exact.
        private const int RollSlots = 100;
        /// <summary>
        /// At least 1 even before Bind, so any limit computed from staff quality never drops to
        /// zero.
        /// </summary>
        internal static int SummonsPerQuality => Math.Max(1, _perQuality?.Value ?? 1);

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "DvergrStaff", "Enabled", true,
                "EN: When true, adds the Staff of Dvergr Summoning at the Galdr table. It looks like the Staff of "
                    + "Fracturing. One cast summons one dvergr, a rogue nine times in ten and a healer once in ten. The "
                    + "summon is tamed, walks 5 to 8 meters around you, and attacks enemies it notices. The healer still "
                    + "mends allies. How many can be alive at once equals the staff quality, one more per quality like the "
                    + "Dead Raiser. Craft is 20 flametal, 20 Yggdrasil wood and 2 dvergr trophies. Each Galdr upgrade adds "
                    + "3 flametal, 3 wood and 1 trophy. The Forge of Potential uses the same idol as the Dead Raiser. Eitr "
                    + "cost is 100, other combat stats match the Dead Raiser. The server value wins. Every client still "
                    + "loads the prefab. "
                    + "RU: Если true, добавляет Посох призыва двергов на стол гальдров. Внешний вид и иконка — Посох "
                    + "раскалывания. За одно применение призывается один дверг: разбойник в девяти случаях из десяти, "
                    + "целитель в одном. Он приручен, ходит в 5–8 метрах вокруг и сам бьёт замеченных врагов. Целитель "
                    + "по-прежнему лечит союзников. Число живых равно качеству посоха, как у Воскрешателя: каждый уровень — "
                    + "ещё один. Крафт: 20 огнеметалла, 20 древа Иггдрасиля и 2 трофея двергов. Улучшение на столе гальдров: "
                    + "+3 огнеметалла, +3 древа и +1 трофей. Кузница возможностей берёт тот же идол, что и Воскрешатель. "
                    + "Расход эйтра 100, остальные боевые параметры как у Воскрешателя. Решает сервер. Префаб грузится на "
                    + "каждом клиенте.",
                true, 1, null, null, null);
            _perQuality = ConfigCategories.BindConfig(config, "DvergrStaff", "SummonsPerQuality", 1,
                "EN: How many dvergr may be alive at once for each staff quality. Rogues and healers count together. "
                    + "Quality 4 and 2 here means 8. One cast still summons one. "
                    + "RU: Сколько двергов может быть живо на каждое качество посоха. Разбойник и целитель считаются вместе. "
                    + "Качество 4 и значение 2 — это 8. За одно применение всё равно призывается один.",
                true, 2, new AcceptableValueRange<int>(1, 20), null, null);
            _healerPercent = ConfigCategories.BindConfig(config, "DvergrStaff", "HealerPercent", 10,
                "EN: Chance, in percent, that a cast summons a healer instead of a rogue. 10 is one healer in ten. "
                    + "0 is only rogues, 100 is only healers. "
                    + "RU: Шанс в процентах, что применение призовёт целителя, а не разбойника. 10 — один целитель из десяти. "
                    + "0 — только разбойники, 100 — только целители.",
                true, 3, new AcceptableValueRange<int>(0, RollSlots), null, null);
            // Enabling later builds the staff if it was never registered; otherwise Register only
            // refreshes the recipe.
            _enabled.SettingChanged += (_, __) => Register();
            // Healer weighting changes live by rewriting the spawner's prefab array.
            _healerPercent.SettingChanged += (_, __) => ApplyRoll();
        }

        internal static void Register()
        {
            // Without Jotunn's prefab manager nothing happens yet.
            if (PrefabManager.Instance == null) return;
            if (_registered) { EnsureRecipe(); return; }
            try
            {
                // A false result leaves _registered false, so the next Register call retries.
                if (!TryRegister()) return;
                _registered = true;
                EnsureRecipe();
                Shared.Log.LogInfo("QUAVETO: dvergr staff registered as QUAVETO_StaffDvergr");
            }
            catch (Exception e)
            {
                Shared.Log.LogError("QUAVETO: dvergr staff failed. " + e);
            }
        }

        internal static void EnsureRecipe()
        {
            if (!_registered || ObjectDB.instance == null) return;
            // This literal must match the name given to CustomItem in TryRegister.
            var item = ObjectDB.instance.GetItemPrefab("QUAVETO_StaffDvergr")?.GetComponent<ItemDrop>();
            var recipe = item?.m_itemData != null ? ObjectDB.instance.GetRecipe(item.m_itemData) : null;
            if (recipe != null)
                recipe.m_enabled = _enabled == null || _enabled.Value;
            // The forge upgrade is attached only while the staff is enabled.
            if (_enabled == null || _enabled.Value)
                SummonStaff.AttachForgeUpgrade("QUAVETO_StaffDvergr");
        }

        private static bool TryRegister()
        {
            // Every donor is checked before anything is cloned, so a missing prefab leaves nothing
            // half-built.
            if (!SummonStaff.HasDonorPrefabs()
                || !SummonStaff.HasPrefabs("Dverger", "DvergerMageSupport", "FlametalNew", "YggdrasilWood", "TrophyDvergr"))
                return false;

            // One guard prefab is passed to PrepareMinion for both minions.
            var guard = PrefabManager.Instance.GetPrefab("Skeleton_Friendly");
            var rogue = SummonStaff.Clone("QUAVETO_DvergrRogue", "Dverger");
            var healer = SummonStaff.Clone("QUAVETO_DvergrHealer", "DvergerMageSupport");
            // The checks short-circuit: a failed clone or preparation aborts before the fields are
            // set or any prefab is added.
            if (rogue == null || healer == null
                || !SummonStaff.PrepareMinion(rogue, guard, "$enemy_quaveto_dvergrrogue")
                || !SummonStaff.PrepareMinion(healer, guard, "$enemy_quaveto_dvergrhealer"))
            {
                Shared.Log.LogError("QUAVETO: failed to prepare dvergr summons.");
                return false;
            }
            _rogue = rogue;
            _healer = healer;
            SummonStaff.AddPrefabs(rogue, healer);

            // The spawner starts with the roll for the current percent; if it can't be made,
            // registration aborts.
            var spawner = SummonStaff.MakeSpawner(SpawnPrefab, Roll(rogue, healer));
            if (spawner == null) return false;

            var config = new ItemConfig
            {
                Name = "$item_quaveto_dvergrstaff",
                Description = "$item_quaveto_dvergrstaff_desc",
                CraftingStation = CraftingStations.GaldrTable,
                RepairStation = CraftingStations.GaldrTable,
                MinStationLevel = 1,
            };
            // The per-level amounts 3, 3 and 1 are what each Galdr upgrade costs on top of the
            // base craft.
            config.AddRequirement("FlametalNew", 20, 3);
            config.AddRequirement("YggdrasilWood", 20, 3);
            config.AddRequirement("TrophyDvergr", 2, 1);

            // The clusterbomb staff supplies the model and attack, and IconRecolor.Dvergr recolors
            // it in FinishItem, whose result decides registration.
            var item = new CustomItem("QUAVETO_StaffDvergr", "StaffClusterbomb", config);
            SummonStaff.AddTexts(Texts);
            return SummonStaff.FinishItem(item, spawner, "$item_quaveto_dvergrstaff", "$item_quaveto_dvergrstaff_desc", IconRecolor.Dvergr);
        }

        /// <summary>
        /// Defaults to 10 before Bind and is clamped to 0..RollSlots.
        /// </summary>
        private static int HealerPercent => _healerPercent == null ? 10
            : Mathf.Clamp(_healerPercent.Value, 0, RollSlots);

        /// <summary>
        /// One entry of the array is picked per cast, so the healer share of the slots is the
        /// chance. At 10 percent, healers is 10: slots 0 to 89 hold the rogue and 90 to 99 the
        /// healer. At 0, or with no healer, the array holds only the rogue; at 100, or with no
        /// rogue, only the healer.
        /// </summary>
        private static GameObject[] Roll(GameObject rogue, GameObject healer)
        {
            // RollSlots slots, as many healers as the percent asks for rounded to whole slots. Everything that
            // reads the slots (the cast pick and the preview) then shows exactly the same chance.
            int healers = HealerPercent * RollSlots / RollSlots;
            if (healers <= 0 || healer == null) return new[] { rogue };
            if (healers >= RollSlots || rogue == null) return new[] { healer };
            var roll = new GameObject[RollSlots];
            for (int i = 0; i < roll.Length; i++)
                roll[i] = i < roll.Length - healers ? rogue : healer;
            return roll;
        }

        private static void ApplyRoll()
        {
            // The spawner is looked up in PrefabManager first and in ZNetScene otherwise.
            var spawner = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(SpawnPrefab) : null;
            if (spawner == null && ZNetScene.instance != null)
                spawner = ZNetScene.instance.GetPrefab(SpawnPrefab);
            var spawn = spawner != null ? spawner.GetComponent<SpawnAbility>() : null;
            // Does nothing if the spawner or its SpawnAbility is missing, or if no minion was ever
            // prepared.
            if (spawn == null || (_rogue == null && _healer == null)) return;
            // Replaces the array on the spawner prefab, so casts after this use the new weights.
            spawn.m_spawnPrefab = Roll(_rogue, _healer);
        }

        /// <summary>
        /// Key, English and Russian text for the staff and both minion names; the keys match the $
        /// tokens without the $.
        /// </summary>
        private static readonly (string key, string en, string ru)[] Texts = new[]
        {
            ("item_quaveto_dvergrstaff", "Staff of Dvergr Summoning", "Посох призыва двергов"),
            ("item_quaveto_dvergrstaff_desc", "From the deep a dvergr rises. The rogue comes more often, the healer less, and both stay at your side.",
                "Из глубин встаёт дверг. Разбойник выходит чаще, целитель — реже, и оба держатся рядом."),
            ("enemy_quaveto_dvergrrogue", "Dvergr rogue", "Разбойник двергов"),
            ("enemy_quaveto_dvergrhealer", "Dvergr healer", "Целитель двергов"),
        };
    }
}

/*
 * Adds a Galdr-table staff whose cast spawns one of two tamed charred summons, built through the
 * SummonStaff helpers. Bind reads the config and hooks Enabled so that changing it calls Register
 * again. Register builds the prefabs and the item once through TryRegister; after that only
 * EnsureRecipe runs, which switches the recipe to follow Enabled instead of removing the item. A
 * failed TryRegister leaves the staff unregistered, so a later Register call tries again.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    static class NecromancyStaff
    {
        /// <summary>
        /// Name of the spawner prefab the staff casts; it holds both charred clones.
        /// </summary>
        const string SpawnPrefab = "QUAVETO_StaffNecromancy_spawn";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _perQuality;
        /// <summary>
        /// Set only after TryRegister succeeds, which keeps the prefabs and the item from being
        /// built twice.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// At least 1, and 1 while the config is unbound.
        /// </summary>
        internal static int SummonsPerQuality => Math.Max(1, _perQuality != null ? _perQuality.Value : 1);

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "NecromancyStaff", "Enabled", true,
                "EN: When true, adds the Staff of Necromancy at the Galdr table. It looks like the Staff of " +
                "Fracturing. One cast summons one charred warrior, swordsman or archer at even odds. The summon " +
                "is tamed, walks 5 to 8 meters around you, and attacks enemies it notices. How many can be alive " +
                "at once equals the staff quality, one more per quality like the Dead Raiser. Craft is 20 flametal, " +
                "20 Yggdrasil wood, 2 charred warrior trophies and 2 charred marksman trophies. Each Galdr upgrade " +
                "adds 3 flametal, 3 wood and 1 of each trophy. The Forge of Potential uses the same idol as the " +
                "Dead Raiser. Eitr cost is 100, other combat stats match the Dead Raiser. The server value wins. " +
                "Every client still loads the prefab. RU: Если true, добавляет Посох некромантии на стол гальдров. Внешний вид и иконка — " +
                "Посох раскалывания. За одно применение призывается один обугленный воин: мечник или лучник, поровну. Он приручен, ходит в " +
                "5–8 метрах вокруг и сам бьёт замеченных врагов. Число живых равно качеству посоха, как у Воскрешателя: каждый уровень — ещё один. " +
                "Крафт: 20 огнеметалла, 20 древа Иггдрасиля, 2 трофея обугленного воина и 2 трофея обугленного лучника. Улучшение на столе гальдров: " +
                "+3 огнеметалла, +3 древа и +1 каждого трофея. Кузница возможностей берёт тот же идол, что и Воскрешатель. Расход эйтра 100, остальные " +
                "боевые параметры как у Воскрешателя. Решает сервер. Префаб грузится на каждом клиенте.", true, 1);
            _perQuality = ConfigCategories.BindConfig(config, "NecromancyStaff", "SummonsPerQuality", 1,
                "EN: How many charred warriors may be alive at once for each staff quality. Quality 4 and 2 here means 8. " +
                "One cast still summons one. RU: Сколько обугленных воинов может быть живо на каждое качество посоха. Качество 4 и значение 2 — это 8. " +
                "За одно применение всё равно призывается один.", true, 2,
                new AcceptableValueRange<int>(1, 20));
            // Toggling Enabled re-runs Register. Before registration it tries to build the staff;
            // after registration it only switches the recipe.
            _enabled.SettingChanged += (_, __) => Register();
        }

        internal static void Register()
        {
            // Nothing can be built before Jotunn's PrefabManager exists.
            if (PrefabManager.Instance == null) return;
            if (_registered) { EnsureRecipe(); return; }
            try
            {
                if (!TryRegister()) return;
                _registered = true;
                EnsureRecipe();
                Shared.Log.LogInfo("QUAVETO: necromancy staff registered as QUAVETO_StaffNecromancy");
            }
            catch (Exception ex) { Shared.Log.LogError("QUAVETO: necromancy staff failed. " + ex); }
        }

        internal static void EnsureRecipe()
        {
            // Needs both a finished registration and a loaded ObjectDB. Until then it returns, and
            // a later call sets the recipe.
            if (!_registered || ObjectDB.instance == null) return;
            var item = ObjectDB.instance.GetItemPrefab("QUAVETO_StaffNecromancy");
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            var recipe = drop?.m_itemData != null ? ObjectDB.instance.GetRecipe(drop.m_itemData) : null;
            // Only the recipe is switched; the item prefab stays registered while the feature is
            // off.
            if (recipe != null) recipe.m_enabled = _enabled == null || _enabled.Value;
            // The forge upgrade is attached only while the feature is enabled; turning it off does
            // not detach it here.
            if (_enabled == null || _enabled.Value) SummonStaff.AttachForgeUpgrade("QUAVETO_StaffNecromancy");
        }

        /// <summary>
        /// Each entry holds a localization key, the English text and the Russian text, handed to
        /// SummonStaff.AddTexts.
        /// </summary>
        private static readonly (string, string, string)[] Texts =
        {
            ("item_quaveto_necromancy", "Staff of Necromancy", "Посох некромантии"),
            ("item_quaveto_necromancy_desc", "From the ash a charred warrior rises. Sword or bow is chosen by chance, and the ash stays at your side.", "Из пепла встаёт обугленный воин. Меч или лук выбирает случай, и пепел держится рядом."),
            ("enemy_quaveto_charredswordsman", "Charred swordsman", "Обугленный мечник"),
            ("enemy_quaveto_charredarcher", "Charred archer", "Обугленный лучник"),
        };

        private static bool TryRegister()
        {
            // Donor and ingredient prefabs are checked before any cloning, so a missing one stops
            // registration before a clone is made.
            if (!SummonStaff.HasDonorPrefabs() ||
                !SummonStaff.HasPrefabs(new[] { "Charred_Melee", "Charred_Archer", "FlametalNew", "YggdrasilWood", "TrophyCharredMelee", "TrophyCharredArcher" }))
                return false;
            var skeleton = PrefabManager.Instance.GetPrefab("Skeleton_Friendly");
            var melee = SummonStaff.Clone("QUAVETO_CharredSwordsman", "Charred_Melee");
            var archer = SummonStaff.Clone("QUAVETO_CharredArcher", "Charred_Archer");
            // Both clones must exist and be prepared. If either fails, one error is logged and
            // registration stops.
            if (melee == null || archer == null ||
                !SummonStaff.PrepareMinion(melee, skeleton, "$enemy_quaveto_charredswordsman") ||
                !SummonStaff.PrepareMinion(archer, skeleton, "$enemy_quaveto_charredarcher"))
            { Shared.Log.LogError("QUAVETO: failed to prepare charred summons."); return false; }

            // Both prepared clones go into one spawner prefab; a null spawner stops registration.
            var spawn = SummonStaff.MakeSpawner(SpawnPrefab, new[] { melee, archer });
            if (spawn == null) return false;

            var config = new ItemConfig
            {
                Name = "$item_quaveto_necromancy",
                Description = "$item_quaveto_necromancy_desc",
                CraftingStation = CraftingStations.GaldrTable,
                RepairStation = CraftingStations.GaldrTable,
                MinStationLevel = 1
            };
            // Each requirement passes the base craft amount and then the per-level upgrade amount
            // to Jotunn's AddRequirement.
            config.AddRequirement("FlametalNew", 20, 3);
            config.AddRequirement("YggdrasilWood", 20, 3);
            config.AddRequirement("TrophyCharredMelee", 2, 1);
            config.AddRequirement("TrophyCharredArcher", 2, 1);
            // Cloned from the vanilla StaffClusterbomb item, so its model and stats start from
            // that staff.
            var item = new CustomItem("QUAVETO_StaffNecromancy", "StaffClusterbomb", config);
            SummonStaff.AddTexts(Texts);
            // The result of FinishItem decides whether Register marks the staff as registered.
            return SummonStaff.FinishItem(item, spawn, "$item_quaveto_necromancy", "$item_quaveto_necromancy_desc",
                IconRecolor.Necromancy);
        }
    }
}

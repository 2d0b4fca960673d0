/*
 * Adds a Jotunn staff item whose cast spawns one of two cloned charred creatures as a tamed
 * minion. Bind creates two config entries and reruns Register whenever the Enabled switch changes.
 * Register builds everything once through TryRegister: check the donor prefabs, clone
 * Charred_Melee and Charred_Archer, prepare both as minions, wrap them in one spawner prefab, then
 * let SummonStaff.FinishItem finish the CustomItem. After the first success, Register only calls
 * EnsureRecipe, which keeps the recipe's enabled flag equal to the switch and attaches the forge
 * upgrade while it is on.
 */
namespace QUAVETO;

using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

/// <summary>The Staff of Necromancy: looks like the Staff of Fracturing, one cast walks a charred warrior or archer out.</summary>
internal static class NecromancyStaff
{
    /// <summary>
    /// Name of the spawner prefab built from both clones and handed to FinishItem with the item.
    /// </summary>
    private const string SpawnPrefab = "QUAVETO_StaffNecromancy_spawn";

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<int> _perQuality = null!;
    /// <summary>
    /// Set only after TryRegister returns true, so an early return or an exception leaves it false
    /// and the next Register call tries again.
    /// </summary>
    private static bool _registered;

    /// <summary>
    /// Clamped to at least 1 and falls back to 1 before Bind, so a quality-based cap never becomes
    /// zero.
    /// </summary>
    internal static int SummonsPerQuality => Math.Max(1, _perQuality?.Value ?? 1);

    internal static void Bind(ConfigFile config)
    {
        _enabled = ConfigCategories.BindConfig(config, "NecromancyStaff", "Enabled", false,
            "EN: Off by default. When true, adds the Staff of Necromancy at the Galdr table. It looks like the Staff of Fracturing. One cast summons one charred warrior, swordsman or archer at even odds. The summon is tamed, walks 5 to 8 meters around you, and attacks enemies it notices. How many can be alive at once equals the staff quality, one more per quality like the Dead Raiser. Craft is 20 flametal, 20 Yggdrasil wood, 2 charred warrior trophies and 2 charred marksman trophies. Each Galdr upgrade adds 3 flametal, 3 wood and 1 of each trophy. The Forge of Potential uses the same idol as the Dead Raiser. Eitr cost is 100, other combat stats match the Dead Raiser. The server value wins. Every client still loads the prefab. " +
            "RU: Если true, добавляет Посох некромантии на стол гальдров. Внешний вид и иконка — Посох раскалывания. За одно применение призывается один обугленный воин: мечник или лучник, поровну. Он приручен, ходит в 5–8 метрах вокруг и сам бьёт замеченных врагов. Число живых равно качеству посоха, как у Воскрешателя: каждый уровень — ещё один. Крафт: 20 огнеметалла, 20 древа Иггдрасиля, 2 трофея обугленного воина и 2 трофея обугленного лучника. Улучшение на столе гальдров: +3 огнеметалла, +3 древа и +1 каждого трофея. Кузница возможностей берёт тот же идол, что и Воскрешатель. Расход эйтра 100, остальные боевые параметры как у Воскрешателя. Решает сервер. Префаб грузится на каждом клиенте. По умолчанию выключено.",
            true, 1);
        Shared.ForceOnce(_enabled, false, "2.0.74");
        _perQuality = ConfigCategories.BindConfig(config, "NecromancyStaff", "SummonsPerQuality", 1,
            "EN: How many charred warriors may be alive at once for each staff quality. Quality 4 and 2 here means 8. One cast still summons one. RU: Сколько обугленных воинов может быть живо на каждое качество посоха. Качество 4 и значение 2 — это 8. За одно применение всё равно призывается один.", true, 2, new AcceptableValueRange<int>(1, 20));

        // Every change to the switch runs Register: the first successful call builds the item, and
        // later calls only bring the recipe in line.
        _enabled.SettingChanged += (_, _) => Register();
    }

    internal static void Register()
    {
        // Jotunn's PrefabManager is not up yet; returning leaves _registered false so a later call
        // can register.
        if (PrefabManager.Instance == null)
        {
            return;
        }
        // The prefabs already exist, so a repeat call only syncs the recipe and forge tab.
        if (_registered)
        {
            EnsureRecipe();
            return;
        }
        // Any exception is logged instead of thrown, and registration stays pending.
        try
        {
            if (!TryRegister())
            {
                return;
            }
            _registered = true;
            EnsureRecipe();
            Shared.Log.LogInfo("QUAVETO: necromancy staff registered as QUAVETO_StaffNecromancy");
        }
        catch (Exception e)
        {
            Shared.Log.LogError("QUAVETO: necromancy staff failed. " + e);
        }
    }

    /// <summary>Keeps the recipe in step with the switch and the forge tab on for a staff that already exists.</summary>
    internal static void EnsureRecipe()
    {
        // Before registration, or before ObjectDB exists, there is no recipe to look up.
        if (!_registered || ObjectDB.instance == null)
        {
            return;
        }
        GameObject? prefab = ObjectDB.instance.GetItemPrefab("QUAVETO_StaffNecromancy");
        ItemDrop? drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        // Each link (prefab, ItemDrop, item data) may be missing; any null leaves recipe null and
        // skips the toggle.
        Recipe? recipe = drop?.m_itemData != null ? ObjectDB.instance.GetRecipe(drop.m_itemData) : null;
        if (recipe != null)
        {
            // A null switch counts as enabled, matching the check below.
            recipe.m_enabled = _enabled == null || _enabled.Value;
        }
        if (_enabled == null || _enabled.Value)
        {
            SummonStaff.AttachForgeUpgrade("QUAVETO_StaffNecromancy");
        }
    }

    private static bool TryRegister()
    {
        // All donor and ingredient prefabs must be loaded; a false result lets Register retry
        // later.
        if (!SummonStaff.HasDonorPrefabs() || !SummonStaff.HasPrefabs(new[]
                {
                    "Charred_Melee", "Charred_Archer", "FlametalNew",
                    "YggdrasilWood", "TrophyCharredMelee", "TrophyCharredArcher"
                }))
        {
            return false;
        }
        // This one prefab is handed to both PrepareMinion calls.
        GameObject magicDeath = PrefabManager.Instance.GetPrefab("Skeleton_Friendly");
        GameObject swordsman = SummonStaff.Clone("QUAVETO_CharredSwordsman", "Charred_Melee");
        GameObject archer = SummonStaff.Clone("QUAVETO_CharredArcher", "Charred_Archer");
        // The checks short-circuit, so the archer is only prepared once the swordsman succeeded;
        // either failure aborts the whole registration.
        if (swordsman == null || archer == null
            || !SummonStaff.PrepareMinion(swordsman, magicDeath, "$enemy_quaveto_charredswordsman")
            || !SummonStaff.PrepareMinion(archer, magicDeath, "$enemy_quaveto_charredarcher"))
        {
            Shared.Log.LogError("QUAVETO: failed to prepare charred summons.");
            return false;
        }
        // The spawner holds both prepared clones and is attached to the item in FinishItem.
        GameObject spawner = SummonStaff.MakeSpawner(SpawnPrefab, new[] { swordsman, archer });
        if (spawner == null)
        {
            return false;
        }
        // Crafted and repaired at the Galdr table from station level 1.
        ItemConfig config = new ItemConfig
        {
            Name = "$item_quaveto_necromancy",
            Description = "$item_quaveto_necromancy_desc",
            CraftingStation = CraftingStations.GaldrTable,
            RepairStation = CraftingStations.GaldrTable,
            MinStationLevel = 1
        };
        // Jotunn's AddRequirement takes the base amount and the amount added per upgrade level: 20
        // flametal at first, 23 at quality 2, 26 at quality 3.
        config.AddRequirement("FlametalNew", 20, 3);
        config.AddRequirement("YggdrasilWood", 20, 3);
        config.AddRequirement("TrophyCharredMelee", 2, 1);
        config.AddRequirement("TrophyCharredArcher", 2, 1);
        // The new item is cloned from StaffClusterbomb, which gives it that staff's look.
        CustomItem item = new CustomItem("QUAVETO_StaffNecromancy", "StaffClusterbomb", config);
        // The localized texts are added before FinishItem so the name and description tokens
        // resolve.
        SummonStaff.AddTexts(Texts);
        return SummonStaff.FinishItem(item, spawner, "$item_quaveto_necromancy", "$item_quaveto_necromancy_desc", IconRecolor.Necromancy);
    }

    /// <summary>
    /// Key, English and Russian triples; each key is a $-token above written without its leading $.
    /// </summary>
    private static readonly (string Key, string English, string Russian)[] Texts =
    {
        ("item_quaveto_necromancy", "Staff of Necromancy", "Посох некромантии"),
        ("item_quaveto_necromancy_desc", "From the ash a charred warrior rises. Sword or bow is chosen by chance, and the ash stays at your side.", "Из пепла встаёт обугленный воин. Меч или лук выбирает случай, и пепел держится рядом."),
        ("enemy_quaveto_charredswordsman", "Charred swordsman", "Обугленный мечник"),
        ("enemy_quaveto_charredarcher", "Charred archer", "Обугленный лучник")
    };
}

/*
 * Rewrites the upgrade idol in the game's recipes from a configured prefab-to-tier list. Each
 * replaced requirement array is kept in Original so it can be put back. Apply always restores
 * first and then sets idols afresh, so repeated calls don't stack; when the toggle is off it stops
 * after restoring. Changing either setting runs Reapply, which applies the recipes and then calls
 * Abilities.ForgetWeaponTiers and ArmorLevels.Apply.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO;

// Sets the upgrade idol of the listed recipes to the idol of a configured tier per item, and
// restores the game's requirements when the settings change or the feature is turned off.
internal static class IdolTiers
{
    /// <summary>
    /// Parse turns this into prefab-name keys, each with a tier from 0 to Tiers - 1. It is also the
    /// fallback whenever the list setting is not bound.
    /// </summary>
    internal const string DefaultList = "BowFineWood:0, "
                                      + "AxeFlint:0, AxeEarly:0, AxeBronze:1, Cultivator:1, HelmetBerserkerHood:1, "
                                      + "AxeIron:2, BowDraugrFang:3, Scythe:3, "
                                      + "AxeJotunBane:5, KnifeSkollAndHati:5, PickaxeBlackMetal:5, "
                                      + "SpearSplitner:6, SpearSplitner_Blood:6, SpearSplitner_Lightning:6, SpearSplitner_Nature:6, Shovel:6, "
                                      + "AtgeirGold:7, AxeGold:7, AxeGold_FrostFire:7, FistGold:7, HelmetDNHeavy:7";

    private const int Tiers = 8; // Meadows .. Deep North, the index of the upgrader idols

    // The recipe requirements as they were before an idol was set.
    private static readonly Dictionary<Recipe, Piece.Requirement[]> Original = new();

    /// <summary>
    /// Both entries stay null until Bind runs. In that case Apply behaves as enabled and uses
    /// DefaultList.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<string> _list;

    internal static void Bind(ConfigFile config)
    {
        _enabled = config.BindConfig("ForgeOfPotential", "IdolsByBiome", true,
            "EN: When true, the gear in IdolTierByItem is refined with the idol of the biome its "
          + "materials come from, where the game gives another one (or none): the Forge asks for "
          + "that idol, the wooden idols on the workbench refine whatever is Meadows gear, and "
          + "the Forge caps, armor per level and class abilities go by that tier. When false, every "
          + "recipe keeps the game's idol. The server value wins. "
          + "RU: Если true, снаряжение из IdolTierByItem улучшается идолом биома, откуда его "
          + "материалы, там, где игра даёт другой (или никакого): Кузница просит этот идол, "
          + "деревянные идолы на верстаке улучшают всё, что стало снаряжением Лугов, а пределы "
          + "Кузницы, броня за уровень и способности классов считают этот тир. Если false, у всех "
          + "рецептов идол игры. Решает сервер.", true, 7, null, null, null);
        _list = config.BindConfig("ForgeOfPotential", "IdolTierByItem", DefaultList,
            "EN: Prefab:tier pairs, comma-separated: the idol tier of each item's recipe, "
          + "0 Meadows (wood), 1 Black Forest (bronze), 2 Swamp (iron), 3 Mountains (silver), 4 "
          + "Plains (black metal), 5 Mistlands, 6 Ashlands (flametal), 7 Deep North (blood gold); "
          + "a weapon or tool takes the battle idol, armor and shields the protection idol. "
          + "Defaults: the finewood bow in the Meadows (the author's choice); the flint and ancient axes in the "
          + "Meadows, the bronze axe in the Black Forest and the iron axe in the Swamp (the game "
          + "gives axes the next biome's idol), Jotun Bane, Skoll and Hati and the black metal "
          + "pickaxe in the Mistlands, the Deep North atgeir, axes and chain fists in the Deep North, Splitnir in the Ashlands, the Draugr "
          + "Fang and the scythe in the Mountains, the cultivator and the bear hood in the Black "
          + "Forest, the snow shovel in the Ashlands, the defender's helmet (no idol in the game) "
          + "in the Deep North. "
          + "RU: Пары Префаб:тир через запятую: тир идола в рецепте каждой вещи, "
          + "0 Луга (дерево), 1 Чёрный лес (бронза), 2 Болото (железо), 3 Горы (серебро), 4 "
          + "Равнины (чёрный металл), 5 Туманные земли, 6 Пепельные земли (огнеметалл), 7 "
          + "Глубокий Север (кровавое золото); оружие и инструменты берут идол сражения, броня и "
          + "щиты — идол защиты. По умолчанию: хороший лук — Луга (решение автора); кремнёвый и "
          + "древние топоры — Луга, бронзовый топор — Чёрный лес, железный — Болото (игра даёт "
          + "топорам идол следующего биома), Погибель йотунов, Сколль и Хати и кирка из чёрного "
          + "металла — Туманные земли, нордские алебарда, топоры и цепные кастеты — Глубокий "
          + "Север, Расколнир — Пепельные земли, Клык драугра и коса — Горы, пропашник и медвежий "
          + "головной убор — Чёрный лес, лопата для снега — Пепельные земли, шлем защитника (в "
          + "игре без идола) — Глубокий Север.", true, 8, null, null, null);
        // A change to either setting at runtime re-runs the whole apply cycle.
        _enabled.SettingChanged += (_, _) => Reapply();
        _list.SettingChanged += (_, _) => Reapply();
    }

    internal static void Apply()
    {
        // Until the object database has recipes and can return the Wood prefab, the method leaves
        // every recipe as it is.
        if (ObjectDB.instance?.m_recipes == null || ObjectDB.instance.GetItemPrefab("Wood") == null) return;

        // Restoring first makes each call start from the game's requirements, so a prefab removed
        // from the list goes back to the game's idol. StationUpgrades.Invalidate runs on every
        // call that gets this far, even when the feature is off.
        Restore();
        StationUpgrades.Invalidate();
        if (_enabled != null && !_enabled.Value) return;

        var tierByItem = Parse(_list?.Value ?? DefaultList);
        var set = 0;
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            var item = recipe != null ? recipe.m_item : null;
            if (item?.m_itemData?.m_shared == null) continue;
            // Keys are prefab object names compared case-sensitively, so "axeiron" would not match
            // AxeIron.
            if (!tierByItem.TryGetValue(item.gameObject.name, out var tier)) continue;

            var kind = IsArmor(item.m_itemData.m_shared.m_itemType) ? "Armor" : "Weapon";
            // The idol prefab name is built from tier and kind: tier 3 for a weapon looks up
            // Upgrader3Weapon. A tier with no such prefab is skipped.
            var idol = ObjectDB.instance.GetItemPrefab("Upgrader" + tier + kind)?.GetComponent<ItemDrop>();
            if (idol == null) continue;
            if (SetIdol(recipe, idol)) set++;
        }

        if (set > 0) Shared.Log.LogInfo($"QUAVETO: Forge idols set by biome on {set} recipes.");
    }

    private static void Reapply()
    {
        // Recipes are re-applied before the other two calls, so those run against the updated
        // requirements.
        Apply();
        Abilities.ForgetWeaponTiers();
        ArmorLevels.Apply();
    }

    private static void Restore()
    {
        // Each saved array goes back onto its recipe. Clear then empties the map, so the next
        // Apply records fresh originals.
        foreach (var pair in Original)
            if (pair.Key != null) pair.Key.m_resources = pair.Value;
        Original.Clear();
    }

    /// <summary>
    /// Builds a new requirement array instead of editing the old one, so the saved array and its
    /// entries keep the game's values. Returns true only when the recipe was changed and recorded.
    /// </summary>
    private static bool SetIdol(Recipe recipe, ItemDrop idol)
    {
        var resources = recipe.m_resources ?? System.Array.Empty<Piece.Requirement>();
        var result = new List<Piece.Requirement>(resources.Length + 1);
        var replaced = false;

        foreach (var req in resources)
        {
            if (req == null) continue;
            var isIdol = req.m_upgraderResource;
            // Returning here leaves the recipe unchanged and unrecorded, so it is not counted.
            if (isIdol && req.m_resItem == idol) return false; // already that idol, nothing moved

            // Every upgrader requirement is swapped for the idol with its amounts kept, and null
            // entries are dropped from the new array.
            replaced |= isIdol;
            result.Add(new Piece.Requirement
            {
                m_resItem = isIdol ? idol : req.m_resItem,
                m_amount = req.m_amount,
                m_amountPerLevel = req.m_amountPerLevel,
                m_extraAmountOnlyOneIngredient = req.m_extraAmountOnlyOneIngredient,
                m_recover = req.m_recover,
                m_upgraderResource = isIdol
            });
        }

        if (!replaced)
            // A recipe without an idol gets one.
            result.Add(new Piece.Requirement { m_resItem = idol, m_amount = 1, m_amountPerLevel = 0, m_recover = false, m_upgraderResource = true });

        // Apply restores before calling this, so resources here is the game's own array, and
        // Original keeps it for Restore.
        Original[recipe] = resources;
        recipe.m_resources = result.ToArray();
        return true;
    }

    /// <summary>
    /// Shields, helmets, chest, legs, shoulder and utility items count as armour. Every other type,
    /// tools included, gets the Weapon idol.
    /// </summary>
    private static bool IsArmor(ItemDrop.ItemData.ItemType type)
        => type is ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Helmet
            or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs
            or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility;

    /// <summary>
    /// Splits on commas and takes the text after the last colon as the tier. "AxeIron:2" maps
    /// AxeIron to 2, while "Scythe:9" and "Shovel" are dropped. A repeated prefab keeps its last
    /// valid tier.
    /// </summary>
    private static Dictionary<string, int> Parse(string list)
    {
        var pairs = new Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (var part in list.Split(','))
        {
            var colon = part.LastIndexOf(':');
            if (colon > 0 && int.TryParse(part.Substring(colon + 1).Trim(), out var tier) && tier is >= 0 and < Tiers)
                pairs[part.Substring(0, colon).Trim()] = tier;
        }

        return pairs;
    }
}

/*
 * Replaces the stats and crafting ingredients of nine feast items with configurable values, or
 * puts back what the game had. Bind creates a global switch, dish and spice amounts, and one
 * section per feast, and hooks every entry so that any change reruns Apply. Apply needs ObjectDB
 * to exist. For each feast it finds the item and the recipe of its _Material item, and snapshots
 * their values the first time it sees them. It then writes either the configured numbers with a
 * rebuilt ingredient list, or the snapshot. Item, RecipeOf, Requirements and Amount are the
 * lookups behind Apply; Describe only builds config text.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO;

internal static class Feasts
{
    /// <summary>
    /// One row of the table. Its Health to Minutes values and Recipe serve as config defaults, as
    /// fallbacks while the matching entry is still null, and as the numbers quoted in the
    /// description text.
    /// </summary>
    private sealed class Feast
    {
        internal string Key;
        internal string Food;
        internal string English;
        internal string Russian;
        internal float Health;
        internal float Stamina;
        internal float Eitr;
        internal float Regen;
        /// <summary>
        /// Duration in minutes. Apply multiplies it by 60 because the game field is in seconds, so
        /// 120 becomes 7200.
        /// </summary>
        internal float Minutes;
        /// <summary>
        /// Pairs of item prefab name and table amount. The dish amounts here are never used, since
        /// Amount takes DishAmount or 20 for dishes. A spice's table amount is used only while
        /// SpiceAmount is unbound.
        /// </summary>
        internal (string, int)[] Recipe;
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<float> HealthEntry;
        internal ConfigEntry<float> StaminaEntry;
        internal ConfigEntry<float> EitrEntry;
        internal ConfigEntry<float> RegenEntry;
        internal ConfigEntry<float> MinutesEntry;
        /// <summary>
        /// Item whose crafting recipe carries the feast's ingredients, e.g. FeastMeadows_Material.
        /// Apply edits that recipe, while the stats go on the Food item.
        /// </summary>
        internal string Material => Food + "_Material";
    }

    /// <summary>
    /// Values of an item and its recipe's resource array as first seen, used to restore the vanilla
    /// state.
    /// </summary>
    private sealed class Original
    {
        internal float Health;
        internal float Stamina;
        internal float Eitr;
        internal float Regen;
        internal float Seconds;
        /// <summary>
        /// Holds the same array reference the recipe had, so restoring puts that very array back
        /// rather than a rebuilt one.
        /// </summary>
        internal Piece.Requirement[] Resources;
    }

    // In the order the biomes go in.
    private static readonly Feast[] Table =
    {
        new Feast { Key = "Meadows", Food = "FeastMeadows", English = "Meadows feast", Russian = "Пир Лугов",
            Health = 40, Stamina = 40, Regen = 5, Minutes = 120, Recipe =
                new (string, int)[] { ("MinceMeatSauce", 5), ("BoarJerky", 5), ("QUAVETO_HoneyGlazedHam", 5), ("SpiceForests", 1) } },
        new Feast { Key = "BlackForest", Food = "FeastBlackforest", English = "Black Forest feast", Russian = "Пир Чёрного леса",
            Health = 55, Stamina = 55, Regen = 5, Minutes = 120, Recipe =
                new (string, int)[] { ("DeerStew", 5), ("CarrotSoup", 5), ("SuperPulledBear", 5), ("SpiceForests", 1) } },
        new Feast { Key = "Swamp", Food = "FeastSwamps", English = "Swamp feast", Russian = "Пир Болота",
            Health = 60, Stamina = 60, Regen = 5, Minutes = 120, Recipe =
                new (string, int)[] { ("Sausages", 5), ("TurnipStew", 5), ("QUAVETO_BogGoulash", 5), ("SpiceForests", 1) } },
        new Feast { Key = "Ocean", Food = "FeastOceans", English = "Ocean feast", Russian = "Пир Океана",
            Health = 65, Stamina = 65, Regen = 5, Minutes = 120, Recipe =
                new (string, int)[] { ("SerpentStew", 5), ("TurnipStew", 5), ("QUAVETO_BogGoulash", 5), ("SpiceOceans", 1) } },
        new Feast { Key = "Mountains", Food = "FeastMountains", English = "Mountains feast", Russian = "Пир Гор",
            Health = 70, Stamina = 70, Regen = 5, Minutes = 120, Recipe =
                new (string, int)[] { ("WolfMeatSkewer", 5), ("Eyescream", 5), ("QUAVETO_FrostChowder", 5), ("SpiceMountains", 1) } },
        new Feast { Key = "Plains", Food = "FeastPlains", English = "Plains feast", Russian = "Пир Равнин",
            Health = 80, Stamina = 80, Regen = 5, Minutes = 120, Recipe =
                new (string, int)[] { ("LoxPie", 5), ("BloodPudding", 5), ("QUAVETO_LoxFlatbread", 5), ("SpicePlains", 1) } },
        new Feast { Key = "Mistlands", Food = "FeastMistlands", English = "Mistlands feast", Russian = "Пир Туманных земель",
            Health = 85, Stamina = 85, Eitr = 50, Regen = 6, Minutes = 120, Recipe =
                new (string, int)[] { ("MisthareSupreme", 5), ("MushroomOmelette", 5), ("SeekerAspic", 5), ("SpiceMistlands", 1) } },
        new Feast { Key = "Ashlands", Food = "FeastAshlands", English = "Ashlands feast", Russian = "Пир Пепельных земель",
            Health = 95, Stamina = 95, Eitr = 60, Regen = 6, Minutes = 120, Recipe =
                new (string, int)[] { ("PiquantPie", 5), ("RoastedCrustPie", 5), ("MarinatedGreens", 5), ("SpiceAshlands", 1) } },
        new Feast { Key = "DeepNorth", Food = "FeastDeepNorth", English = "Deep North feast", Russian = "Пир Дальнего севера",
            Health = 105, Stamina = 105, Eitr = 70, Regen = 7, Minutes = 120, Recipe =
                new (string, int)[] { ("SealSoup", 5), ("OatmealLingonberryJam", 5), ("FishSoup", 5), ("SpiceDeepNorth", 1) } }
    };

    // English and Russian names of the ingredients, for the config descriptions.
    private static readonly Dictionary<string, (string, string)> Names = new()
    {
        { "MinceMeatSauce", ("minced meat sauce", "соус с мясным фаршем") },
        { "BoarJerky", ("boar jerky", "вяленая кабанина") },
        { "QUAVETO_HoneyGlazedHam", ("honey-glazed ham", "медовый окорок") },
        { "SuperPulledBear", ("royal pulled bear", "королевская медвежатина") },
        { "QUAVETO_BogGoulash", ("bog goulash", "болотный гуляш") },
        { "Eyescream", ("eyescream", "глазированное мороженое") },
        { "QUAVETO_FrostChowder", ("frost chowder", "морозная похлёбка") },
        { "QUAVETO_LoxFlatbread", ("lox flatbread", "лепёшка с мясом быкоящера") },
        { "FishSoup", ("fish soup", "рыбный суп") },
        { "DeerStew", ("deer stew", "рагу из оленины") },
        { "CarrotSoup", ("carrot soup", "морковный суп") },
        { "Sausages", ("sausages", "колбаски") },
        { "TurnipStew", ("turnip stew", "рагу из репы") },
        { "SerpentStew", ("serpent stew", "рагу из змея") },
        { "WolfMeatSkewer", ("wolf skewer", "волк на шпажке") },
        { "OnionSoup", ("onion soup", "луковый суп") },
        { "LoxPie", ("lox meat pie", "пирог из мяса быкоящера") },
        { "BloodPudding", ("blood pudding", "кровяная колбаса") },
        { "MisthareSupreme", ("misthare supreme", "гуляш из зайчатины") },
        { "MushroomOmelette", ("mushroom omelette", "омлет с грибами") },
        { "SeekerAspic", ("seeker aspic", "холодец из искателя") },
        { "PiquantPie", ("piquant pie", "пряный пирог") },
        { "RoastedCrustPie", ("roasted crust pie", "пирог с поджаристой коркой") },
        { "MarinatedGreens", ("marinated greens", "маринованные овощи") },
        { "SealSoup", ("seal meat soup", "суп из тюленьего мяса") },
        { "OatmealLingonberryJam", ("oatmeal", "овсянка") },
        { "SpiceForests", ("woodland herb blend", "смесь лесных трав") },
        { "SpiceOceans", ("seafarer's herbs", "травы мореплавателя") },
        { "SpiceMountains", ("mountain peak pepper powder", "толчёный перец с горных вершин") },
        { "SpicePlains", ("grasslands herbalist harvest", "урожай лугового травника") },
        { "SpiceMistlands", ("herbs of the hidden hills", "травы тайных холмов") },
        { "SpiceAshlands", ("fiery spice powder", "порошок пламенных пряностей") },
        { "SpiceDeepNorth", ("seasoning of the gourd", "специи для тыквы") }
    };

    /// <summary>
    /// Keyed by Food, filled once per feast and never overwritten. Repeated Apply calls therefore
    /// restore the first values seen, not the ones Apply itself wrote.
    /// </summary>
    private static readonly Dictionary<string, Original> Originals = new();

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<int> _dishAmount;
    private static ConfigEntry<int> _spiceAmount;

    /// <summary>
    /// Until this runs, Apply sees every entry as null: all feasts count as enabled and take table
    /// values.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        _enabled = config.BindConfig("Feasts", "Enabled", true,
            "EN: true = QUAVETO feasts: each a step above its biome's dishes, 2 hours, made from three " +
                "top dishes of the biome and its spice (numbers and recipes in the lines below). " +
                "false = every feast is vanilla. Each feast below can also be switched back on its " +
                "own. The server value wins. " +
                "RU: true = пиры QUAVETO: каждый на ступень сильнее блюд своего биома, 2 часа, готовятся из " +
                "трёх лучших блюд биома и его специи (числа и рецепты в строках ниже). false = все " +
                "пиры ванильные. Каждый пир ниже можно вернуть к ванили и по отдельности. Решает сервер.",
            order: 1);
        // Each handler reruns Apply in full, so a change to one entry rewrites all nine feasts.
        _enabled.SettingChanged += (_, _) => Apply();
        // One count for every non-spice ingredient of every feast.
        _dishAmount = config.BindConfig("Feasts", "DishAmount", 20,
            "EN: How many of each dish a feast takes (three dishes per feast). 20 since 2026-10-08 " +
                "(5 before). " +
                "RU: Сколько каждого блюда идёт в пир (по три блюда на пир). 20 с 2026-10-08 (до этого 5).",
            order: 2, acceptableValues: new AcceptableValueRange<int>(1, 100));
        // Counted against each item whose name starts with "Spice", as Amount decides.
        _spiceAmount = config.BindConfig("Feasts", "SpiceAmount", 1,
            "EN: How many of the biome's spice a feast takes. RU: Сколько специи биома идёт в пир.",
            order: 3, acceptableValues: new AcceptableValueRange<int>(1, 20));
        _dishAmount.SettingChanged += (_, _) => Apply();
        _spiceAmount.SettingChanged += (_, _) => Apply();
        foreach (Feast feast in Table)
        {
            string section = "Feasts." + feast.Key;
            config.MoveKey("Feasts", feast.Key, section, "Enabled");
            // Lower-case English name placed inside the descriptions, e.g. "meadows feast".
            string word = feast.English.ToLowerInvariant();
            string russian = feast.Russian;
            // The description quotes table defaults, not current config values.
            feast.Enabled = config.BindConfig(section, "Enabled", true,
                Describe(feast), true, order: 1);
            feast.HealthEntry = config.BindConfig(section, "Health", feast.Health,
                "EN: Health of the " + word + ". RU: Здоровье: " + russian + ".", order: 2, acceptableValues: new AcceptableValueRange<float>(0f, 1000f));
            feast.StaminaEntry = config.BindConfig(section, "Stamina", feast.Stamina,
                "EN: Stamina of the " + word + ". RU: Выносливость: " + russian + ".", order: 3, acceptableValues: new AcceptableValueRange<float>(0f, 1000f));
            feast.EitrEntry = config.BindConfig(section, "Eitr", feast.Eitr,
                "EN: Eitr of the " + word + "; 0 = none. RU: Эйтр: " + russian + "; 0 — нет.", order: 4, acceptableValues: new AcceptableValueRange<float>(0f, 1000f));
            feast.RegenEntry = config.BindConfig(section, "Regen", feast.Regen,
                "EN: Health regeneration per tick of the " + word + ". RU: Восстановление здоровья за тик: " + russian + ".", order: 5, acceptableValues: new AcceptableValueRange<float>(0f, 100f));
            // Lower bound of 1 keeps a feast from lasting zero minutes.
            feast.MinutesEntry = config.BindConfig(section, "Minutes", feast.Minutes,
                "EN: How long the " + word + " lasts, minutes. RU: Сколько минут действует: " + russian + ".", order: 6, acceptableValues: new AcceptableValueRange<float>(1f, 600f));
            feast.Enabled.SettingChanged += (_, _) => Apply();
            feast.HealthEntry.SettingChanged += (_, _) => Apply();
            feast.StaminaEntry.SettingChanged += (_, _) => Apply();
            feast.EitrEntry.SettingChanged += (_, _) => Apply();
            feast.RegenEntry.SettingChanged += (_, _) => Apply();
            feast.MinutesEntry.SettingChanged += (_, _) => Apply();
        }
    }

    internal static void Apply()
    {
        // Config changes can fire before the item database exists. Without it there is nothing to
        // edit, and Item would dereference a null instance.
        if (ObjectDB.instance == null) return;
        int quaveto = 0;
        int vanilla = 0;
        foreach (Feast feast in Table)
        {
            ItemDrop food = Item(feast.Food);
            Recipe recipe = RecipeOf(Item(feast.Material));
            // A feast whose item, shared data or material recipe is missing is skipped and counted
            // neither as QUAVETO nor as vanilla.
            if (food?.m_itemData?.m_shared == null || recipe == null) continue;
            ItemDrop.ItemData.SharedData shared = food.m_itemData.m_shared;
            // The snapshot is taken only on the first visit, before anything here has changed the
            // item.
            if (!Originals.TryGetValue(feast.Food, out Original original))
            {
                original = new Original
                {
                    Health = shared.m_food,
                    Stamina = shared.m_foodStamina,
                    Eitr = shared.m_foodEitr,
                    Regen = shared.m_foodRegen,
                    Seconds = shared.m_foodBurnTime,
                    Resources = recipe.m_resources
                };
                Originals[feast.Food] = original;
            }
            // A null entry counts as on. Requirements can still return null because an ingredient
            // is missing or switched off, which also sends the feast to the vanilla branch.
            Piece.Requirement[] requirements = (_enabled == null || _enabled.Value) &&
                (feast.Enabled == null || feast.Enabled.Value) ? Requirements(feast) : null;
            if (requirements == null)
            {
                // Puts back the snapshot, including the original resource array.
                shared.m_food = original.Health;
                shared.m_foodStamina = original.Stamina;
                shared.m_foodEitr = original.Eitr;
                shared.m_foodRegen = original.Regen;
                shared.m_foodBurnTime = original.Seconds;
                recipe.m_resources = original.Resources;
                vanilla++;
            }
            else
            {
                // Each value falls back to the table default while its entry is null.
                shared.m_food = feast.HealthEntry?.Value ?? feast.Health;
                shared.m_foodStamina = feast.StaminaEntry?.Value ?? feast.Stamina;
                shared.m_foodEitr = feast.EitrEntry?.Value ?? feast.Eitr;
                shared.m_foodRegen = feast.RegenEntry?.Value ?? feast.Regen;
                // Minutes to seconds, e.g. 120 × 60 = 7200.
                shared.m_foodBurnTime = (feast.MinutesEntry?.Value ?? feast.Minutes) * 60f;
                recipe.m_resources = requirements;
                quaveto++;
            }
        }
        // With all nine found and the global switch on, this reads "9 with QUAVETO numbers, 0
        // vanilla".
        Shared.Log.LogInfo($"QUAVETO: feasts: {quaveto} with QUAVETO numbers, {vanilla} vanilla.");
    }

    /// <summary>
    /// Builds the ingredient list in table order. One missing item, or one ingredient whose own
    /// recipe exists but is disabled, makes the whole result null, so a feast is never half
    /// changed.
    /// </summary>
    private static Piece.Requirement[] Requirements(Feast feast)
    {
        List<Piece.Requirement> requirements = new();
        foreach ((string item, int tableAmount) in feast.Recipe)
        {
            ItemDrop drop = Item(item);
            if (drop == null)
            {
                Shared.Log.LogWarning($"QUAVETO: {feast.English} stays vanilla, {item} is missing.");
                return null;
            }
            Recipe recipe = RecipeOf(drop);
            // An ingredient with no recipe at all is still accepted; only a disabled recipe blocks
            // it.
            if (recipe != null && !recipe.m_enabled)
            {
                Shared.Log.LogWarning($"QUAVETO: {feast.English} stays vanilla, {item} is switched off.");
                return null;
            }
            // Fixed amount with no per-level extra, and m_recover set to true.
            requirements.Add(new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = Amount(item, tableAmount),
                m_amountPerLevel = 0,
                m_recover = true
            });
        }
        return requirements.ToArray();
    }

    /// <summary>
    /// Spices use SpiceAmount clamped to 1–20, falling back to the table amount before Bind. Every
    /// other item uses DishAmount clamped to 1–100, falling back to 20. With defaults, Meadows
    /// takes 20 minced meat sauce, 20 boar jerky, 20 ham and 1 woodland spice.
    /// </summary>
    private static int Amount(string item, int tableAmount) =>
        item.StartsWith("Spice", StringComparison.Ordinal)
            ? Mathf.Clamp(_spiceAmount?.Value ?? tableAmount, 1, 20)
            : Mathf.Clamp(_dishAmount?.Value ?? 20, 1, 100);

    /// <summary>
    /// Null when the prefab is unknown or has no ItemDrop. Callers must have checked
    /// ObjectDB.instance first.
    /// </summary>
    private static ItemDrop Item(string prefab)
    {
        GameObject obj = ObjectDB.instance.GetItemPrefab(prefab);
        return obj != null ? obj.GetComponent<ItemDrop>() : null;
    }

    /// <summary>
    /// Linear scan that returns the first recipe producing this item, skipping null entries. A null
    /// item gives null without scanning.
    /// </summary>
    private static Recipe RecipeOf(ItemDrop item)
    {
        if (item == null) return null;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_item == item) return recipe;
        }
        return null;
    }

    /// <summary>
    /// Joins English and Russian halves into one description, quoting table defaults and the
    /// ingredient names in recipe order.
    /// </summary>
    private static string Describe(Feast feast)
    {
        List<string> english = new();
        List<string> russian = new();
        // An ingredient absent from Names shows its prefab name in both languages.
        foreach ((string item, _) in feast.Recipe)
        {
            (string en, string ru) = Names.TryGetValue(item, out var name) ? name : (item, item);
            english.Add(en);
            russian.Add(ru);
        }
        // Eitr is mentioned only when above zero, e.g. Mistlands adds ", 50 eitr".
        string eitrEn = feast.Eitr > 0 ? ", " + feast.Eitr + " eitr" : "";
        string eitrRu = feast.Eitr > 0 ? ", " + feast.Eitr + " эйтра" : "";
        return
            "EN: When true, the " + feast.English.ToLowerInvariant() + " follows the numbers below " +
                "(by default " + feast.Health + " health, " + feast.Stamina + " stamina" + eitrEn +
                ", regen " + feast.Regen + ", " + feast.Minutes + " min, 10 servings) and is made " +
                "at the food preparation table from " + string.Join(", ", english) +
                " (DishAmount of each dish, SpiceAmount of the spice). false = the vanilla feast. " +
                "The server value wins. " +
            "RU: Если true, " + feast.Russian + " идёт по числам ниже (по умолчанию " + feast.Health +
                " здоровья, " + feast.Stamina + " выносливости" + eitrRu + ", реген " + feast.Regen +
                ", " + feast.Minutes + " мин, 10 порций) и готовится на разделочном столе " +
                "из: " + string.Join(", ", russian) +
                " (DishAmount каждого блюда, SpiceAmount специи). false — ванильный пир. Решает сервер.";
    }
}

/*
 * Adds five new crossbows and seven new bolts as recolored clones of the Arbalest and of vanilla
 * bolts, with their damage set from synced config. Bind creates the config entries and hooks each
 * change to Apply or to EnsureRecipes. Register runs once the donor and resource prefabs exist: it
 * clones and registers each Kind, then calls Apply and EnsureRecipes. Apply writes pierce, chop,
 * spirit and per-level damage into the registered items' shared data. EnsureRecipes also needs
 * ObjectDB: it switches the new recipes on or off, moves the vanilla iron bolt to the forge, and
 * sets the pierce of four vanilla bolts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// Crossbows before the Mistlands, one per crafting tier: wooden (workbench), bronze (forge level 1),
/// iron (level 2), silver (level 3) and black metal (level 4), copies of the Arbalest recolored in their
/// material's color, and bolts of each tier. Config "CrossbowKeys" are the crossbows' damage keys,
/// in order. Prefab is the item's own.</summary>
internal static class Crossbows
{
    /// <summary>
    /// Builds a crossbow Kind whose prefab, localization token and damage key all come from id; for
    /// example, "Iron" gives QUAVETO_CrossbowIron, item_quaveto_crossbow_iron and IronDamage. Each
    /// resource triple is an item prefab, the amount to craft it and the extra amount per upgrade
    /// level.
    /// </summary>
    private static Kind Crossbow(string id, string english, string russian, string descEn, string descRu,
        string station, int level, Action<float[], int, int> color, float damage,
        params (string Prefab, int Amount, int PerLevel)[] resources) => new()
    {
        Prefab = "QUAVETO_Crossbow" + id,
        Token = "item_quaveto_crossbow_" + id.ToLowerInvariant(),
        English = english, Russian = russian,
        DescriptionEnglish = descEn, DescriptionRussian = descRu,
        Station = station, Level = level,
        Color = color,
        DamageKey = id + "Damage", DefaultDamage = damage,
        Resources = resources
    };

    /// <summary>Piercing bolt of the tier's material, its icon recolored from a vanilla bolt's</summary>
    private static Kind Bolt(string id, string english, string russian, string descEn, string descRu,
        string station, int level, Action<float[], int, int> color, float damage, string iconDonor,
        float[] fletch, float[] shaft, float[] head,
        params (string Prefab, int Amount, int PerLevel)[] resources) => new()
    {
        Prefab = "QUAVETO_Bolt" + id,
        Token = "item_quaveto_bolt_" + id.ToLowerInvariant(),
        English = english, Russian = russian, Bolt = true,
        DescriptionEnglish = descEn, DescriptionRussian = descRu,
        Station = station, Level = level,
        Color = color,
        IconDonor = iconDonor,
        Icon = (px, w, h) => IconRecolor.Bolt(px, w, h, fletch, shaft, head),
        DamageKey = id + "BoltDamage", DefaultDamage = damage,
        Resources = resources
    };

    /// <summary>A color from 0-255 channels, for the bolt icons' recolor</summary>
    private static float[] Rgb(int r, int g, int b) => new[] { r / 255f, g / 255f, b / 255f };

    /// <summary>
    /// The single list that Bind, Register, Apply, EnsureRecipes and Texts walk through. A
    /// crossbow's index here has no bearing on VanillaDamage; CrossbowKeys sets that order.
    /// </summary>
    private static readonly Kind[] Kinds =
    {
        Crossbow("Wood", "Wooden Crossbow", "Деревянный арбалет",
            "A simple crossbow of wood and hide. Slow to load, but it punches through.",
            "Простой арбалет из дерева и кожи. Заряжается медленно, но пробивает.",
            Jotunn.Configs.CraftingStations.Workbench, 1, WoodColor, 35f,
            ("Wood", 25, 3), ("DeerHide", 10, 3), ("LeatherScraps", 10, 3), ("Upgrader0Weapon", 1, 0)),
        Crossbow("Bronze", "Bronze Crossbow", "Бронзовый арбалет",
            "A sturdy bronze crossbow.", "Крепкий бронзовый арбалет.",
            Jotunn.Configs.CraftingStations.Forge, 1, BronzeColor, 61f,
            ("Bronze", 15, 3), ("FineWood", 15, 3), ("DeerHide", 10, 3), ("Upgrader1Weapon", 1, 0)),
        Crossbow("Iron", "Iron Crossbow", "Железный арбалет",
            "An iron-bound crossbow of ancient bark with a heavier pull.",
            "Окованный железом арбалет из древней коры с тугой тетивой.",
            Jotunn.Configs.CraftingStations.Forge, 2, IronColor, 95f,
            ("Iron", 15, 4), ("ElderBark", 15, 4), ("Root", 5, 4), ("Upgrader2Weapon", 1, 0)),
        Crossbow("Silver", "Silver Crossbow", "Серебряный арбалет",
            "Silver fittings and a string of wolf sinew: the finest crossbow before the black forge.",
            "Серебряная отделка и тетива из волчьих жил: лучший арбалет до чёрной кузницы.",
            Jotunn.Configs.CraftingStations.Forge, 3, SilverColor, 183f,
            ("Silver", 20, 5), ("WolfPelt", 15, 5), ("WolfFang", 5, 5), ("Upgrader3Weapon", 1, 0)),
        Crossbow("Blackmetal", "Black Metal Crossbow", "Чёрнометаллический арбалет",
            "A heavy crossbow of black metal with a linen string, after the fulings' craft.",
            "Тяжёлый арбалет из чёрного металла с льняной тетивой — по ремеслу фулингов.",
            Jotunn.Configs.CraftingStations.Forge, 4, BlackMetalColor, 165f,
            ("BlackMetal", 20, 5), ("LinenThread", 10, 5), ("FineWood", 10, 5), ("Upgrader4Weapon", 1, 0)),
        // the bolts of each tier
        Bolt("Wood", "Wooden Bolt", "Деревянный болт",
            "A sharpened wooden bolt.", "Заострённый деревянный болт.",
            Jotunn.Configs.CraftingStations.Workbench, 1, WoodColor, 23.2f, "BoltBone",
            Rgb(150, 150, 140), Rgb(150, 100, 60), Rgb(120, 80, 45),
            ("Wood", 10, 0), ("Feathers", 2, 0)),
        Bolt("FineWood", "Finewood Bolt", "Болт из качественной древесины",
            "A straight bolt of finewood.", "Ровный болт из качественной древесины.",
            Jotunn.Configs.CraftingStations.Workbench, 2, FineWoodColor, 26f, "BoltIron",
            Rgb(90, 160, 80), Rgb(215, 175, 115), Rgb(200, 160, 105),
            ("FineWood", 10, 0), ("Feathers", 2, 0)),
        Bolt("Bronze", "Bronze Bolt", "Бронзовый болт",
            "A bolt with a bronze head.", "Болт с бронзовым наконечником.",
            Jotunn.Configs.CraftingStations.Forge, 1, BronzeColor, 33.8f, "BoltIron",
            Rgb(200, 60, 45), Rgb(140, 95, 60), Rgb(215, 135, 60),
            ("Wood", 10, 0), ("Bronze", 1, 0), ("Feathers", 2, 0)),
        Bolt("ElderBark", "Ancient Bark Bolt", "Болт из древней коры",
            "A heavy bolt of ancient bark.", "Тяжёлый болт из древней коры.",
            Jotunn.Configs.CraftingStations.Workbench, 3, ElderBarkColor, 38f, "BoltCarapace",
            Rgb(110, 140, 70), Rgb(110, 100, 70), Rgb(95, 120, 70),
            ("ElderBark", 6, 0), ("Feathers", 2, 0)),
        Bolt("Silver", "Silver Bolt", "Серебряный болт",
            "A bolt with a silver head.", "Болт с серебряным наконечником.",
            Jotunn.Configs.CraftingStations.Forge, 3, SilverColor, 54.9f, "BoltBlackmetal",
            Rgb(80, 140, 220), Rgb(110, 85, 60), Rgb(225, 230, 240),
            ("Wood", 10, 0), ("Silver", 1, 0), ("Feathers", 2, 0)),
        Bolt("Obsidian", "Obsidian Bolt", "Обсидиановый болт",
            "A bolt tipped with sharp volcanic glass.", "Болт с наконечником из острого вулканического стекла.",
            Jotunn.Configs.CraftingStations.Workbench, 3, ObsidianColor, 54.9f, "BoltCharred",
            Rgb(150, 70, 200), Rgb(70, 55, 80), Rgb(90, 60, 130),
            ("Wood", 10, 0), ("Obsidian", 4, 0), ("Feathers", 2, 0)),
        Bolt("Needle", "Needle Bolt", "Болт с иглой",
            "A bolt tipped with a deathsquito needle.", "Болт с наконечником из иглы смертокомара.",
            Jotunn.Configs.CraftingStations.Workbench, 4, NeedleColor, 65.4f, "BoltBloodGold",
            Rgb(200, 200, 90), Rgb(120, 110, 70), Rgb(235, 225, 175),
            ("Wood", 10, 0), ("Needle", 4, 0), ("Feathers", 2, 0)),
    };

    // earlier defaults, passed to Shared.Retune
    private static readonly Dictionary<string, float> OldDefaults = new()
    {
        { "WoodDamage", 30 }, { "BronzeDamage", 45 }, { "IronDamage", 65 },
        { "SilverDamage", 95 }, { "BronzeBoltDamage", 30 }, { "SilverBoltDamage", 50 },
    };

    // the 2032 defaults, passed to Shared.Retune
    private static readonly Dictionary<string, float> Defaults2032 = new()
    {
        { "WoodDamage", 40 }, { "BronzeDamage", 80 }, { "IronDamage", 130 }, { "SilverDamage", 160 },
        { "BlackmetalDamage", 190 }, { "WoodBoltDamage", 24 }, { "BronzeBoltDamage", 34 },
        { "SilverBoltDamage", 55 }, { "ObsidianBoltDamage", 56 }, { "NeedleBoltDamage", 58 },
    };

    /// <summary>
    /// Index i here picks the i-th comma-separated value of VanillaDamage. For example, "40, 80,
    /// 130, 160, 190" gives IronDamage (index 2) the value 130. Bolts are not listed, so they never
    /// read VanillaDamage.
    /// </summary>
    private static readonly string[] CrossbowKeys =
        { "WoodDamage", "BronzeDamage", "IronDamage", "SilverDamage", "BlackmetalDamage" };

    /// <summary>
    /// Every crossbow is cloned from this prefab, and Register reads the chop-per-pierce share from
    /// it.
    /// </summary>
    private const string CrossbowDonor = "CrossbowArbalest";
    /// <summary>
    /// Every bolt is cloned from this prefab. It is also the vanilla bolt whose recipe and damage
    /// MoveIronBolt rewrites.
    /// </summary>
    private const string BoltDonor = "BoltIron";
    private const string Section = "Crossbows";
    private const string BoltSection = "Bolts";

    /// <summary>
    /// While null, before Bind runs, the Enabled property counts as true.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _perLevel;
    // chop per pierce, as on the Arbalest
    private static float _chopShare = 0.7f;
    /// <summary>
    /// Gives other code the same chop-per-pierce factor that Apply uses for the crossbows.
    /// </summary>
    internal static float ChopShare => _chopShare;
    private static ConfigEntry<string> _vanillaDamage;
    private static ConfigEntry<float> _vanillaPerLevel;
    private static ConfigEntry<bool> _ironBoltAtForge;
    private static ConfigEntry<float> _ironBoltDamage;
    private static ConfigEntry<float> _silverBoltSpirit;
    private static ConfigEntry<float> _silverSpirit;
    private static bool _registered;

    /// <summary>
    /// One new item: what to clone, how to name and recolor it, its recipe, and its damage setting.
    /// Damage is filled by Bind and Shared by AddItem.
    /// </summary>
    private sealed class Kind
    {
        public string Prefab;
        public string Token;
        public string English;
        public string Russian;
        public string DescriptionEnglish;
        public string DescriptionRussian;
        /// <summary>
        /// Decides the donor prefab, the config section, a crafted amount of 20 instead of 1, the
        /// lack of a repair station, and that Apply sets only pierce (plus spirit on the silver
        /// bolt).
        /// </summary>
        public bool Bolt;
        public string Station;
        public int Level;
        /// <summary>
        /// Requirement triples handed to ItemConfig.AddRequirement. Every bolt triple has a
        /// per-level amount of 0.
        /// </summary>
        public (string Prefab, int Amount, int PerLevel)[] Resources;
        /// <summary>
        /// Recolors the pixels of the crossbow icon and of the item and projectile models. The two
        /// ints carry the image size.
        /// </summary>
        public Action<float[], int, int> Color;
        /// <summary>
        /// Only bolts set this. Its first icon replaces the clone's icons before Icon recolors it.
        /// </summary>
        public string IconDonor;
        public Action<float[], int, int> Icon;
        public string DamageKey;
        public float DefaultDamage;
        public ConfigEntry<float> Damage;
        /// <summary>
        /// Null until AddItem registers the item, and set back to null when registration fails, so
        /// Apply skips that Kind.
        /// </summary>
        public ItemDrop.ItemData.SharedData Shared;
    }

    /// <summary>The vanilla bolts whose pierce the config sets while Enabled is on.
    /// Key is the config key in the "Bolts" section; Old an earlier default for Shared.Retune.</summary>
    private sealed class VanillaBolt
    {
        /// <summary>
        /// Prefab name looked up in ObjectDB by ApplyVanillaBolts.
        /// </summary>
        public string Prefab;
        public string Key;
        public string English;
        public string Russian;
        public float Default;
        /// <summary>
        /// A value of 0 means Bind calls no Shared.Retune for this entry. Only the black metal bolt
        /// sets it.
        /// </summary>
        public float Old;
        /// <summary>
        /// Used only inside the config description text.
        /// </summary>
        public string Arrow;
        public ConfigEntry<float> Damage;
        /// <summary>
        /// The ObjectDB shared data last seen. When a different instance appears, GamePierce is
        /// read again.
        /// </summary>
        public ItemDrop.ItemData.SharedData Shared;
        /// <summary>
        /// Stays -1 until ApplyVanillaBolts has read the prefab. BlackMetalBoltDamage falls back to
        /// 62 while it is not positive.
        /// </summary>
        public float GamePierce = -1f;
    }
    /// <summary>
    /// The order matters: BlackMetalBoltDamage reads index 0 as the black metal bolt.
    /// </summary>
    private static readonly VanillaBolt[] VanillaBolts =
    {
        new() { Prefab = "BoltBlackmetal", Key = "BlackMetalBoltDamage", English = "black metal bolt (vanilla 62)",
            Russian = "болт из чёрного металла (в ванили 62)", Default = 65.4f, Old = 68f, Arrow = "needle / игольная 62" },
        new() { Prefab = "BoltCarapace", Key = "CarapaceBoltDamage", English = "carapace bolt (vanilla 72)",
            Russian = "панцирный болт (в ванили 72)", Default = 76f, Arrow = "carapace / панцирная 72" },
        new() { Prefab = "BoltCharred", Key = "CharredBoltDamage", English = "charred bolt (vanilla 82)",
            Russian = "обугленный болт (в ванили 82)", Default = 86.5f, Arrow = "charred / обугленная 82" },
        new() { Prefab = "BoltBloodGold", Key = "BloodGoldBoltDamage", English = "bloodgold bolt (vanilla 92)",
            Russian = "болт из кровавого золота (в ванили 92)", Default = 105.5f, Arrow = "bloodgold / из кровавого золота 100" },
    };

    /// <summary>
    /// Must run before Register for the config values to take effect; until then, DamageOf and
    /// Apply use each Kind's default. The change handlers split the work: anything that only
    /// rewrites the new items' damage calls Apply, and anything that touches recipes or vanilla
    /// prefabs calls EnsureRecipes.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        // Incremented after each bind, so the entries keep the declaration order passed to
        // BindConfig.
        int order = 0;
        _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
            "EN: When true, adds crossbows before the Mistlands — wooden (workbench), bronze (forge 1), iron (forge 2), " +
            "silver (forge 3), black metal (forge 4), copies of the Arbalest in their material's color — and bolts: " +
            "wood, finewood, ancient bark, obsidian (workbench 3) and needle (workbench 4) at the workbench, " +
            "bronze and silver at the forge; the vanilla iron bolt moves to the forge (IronBoltAtForge) and " +
            "the vanilla black metal bolt deals BlackMetalBoltDamage. Items already made stay. The server value wins. " +
            "RU: Если true, добавляет арбалеты до Туманных земель — деревянный (верстак), бронзовый (кузница 1), " +
            "железный (кузница 2), серебряный (кузница 3), чёрнометаллический (кузница 4), копии ванильного Арбалета " +
            "в цвете своего материала — и болты: деревянные, из качественной древесины, из древней коры, обсидиановые " +
            "(верстак 3) и с иглой (верстак 4) на верстаке, бронзовые и серебряные в кузнице; ванильный железный болт " +
            "переезжает в кузницу (IronBoltAtForge), а ванильный чёрнометаллический бьёт на BlackMetalBoltDamage. " +
            "Уже сделанные предметы остаются. Решает сервер.",
            synced: true, order: order++);
        // the bolts' damage keys live in the Bolts section
        foreach (Kind c in Kinds)
        {
            // Crossbow keys stay in Crossbows and bolt keys go to Bolts.
            string section = c.Bolt ? BoltSection : Section;
            // A bolt key is first moved by ConfigCategories.MoveKey from Crossbows to Bolts, and
            // only then bound in Bolts.
            if (c.Bolt) ConfigCategories.MoveKey(config, Section, c.DamageKey, BoltSection, c.DamageKey);
            // Values are limited to 1 to 500, the same range DamageOf clamps to.
            c.Damage = ConfigCategories.BindConfig(config, section, c.DamageKey, c.DefaultDamage,
                c.Bolt
                    ? $"EN: Pierce damage of the {c.English.ToLowerInvariant()}, added to the crossbow's; only the damage, " +
                      $"the recipe stays. Before [Balance.Gear] WeaponBasePercentByTier (tier by AmmoTierByItem). " +
                      $"Defaults are the arrow of the same tier and material +5.5%: wood 23.2 (wooden arrow 22), " +
                      $"bronze 33.8 (32), silver 54.9 + SilverBoltSpiritDamage (52 + 20 spirit), obsidian 54.9 (52), " +
                      $"needle 65.4 (62); finewood and ancient bark have no such arrow and stay cheaper " +
                      $"than the metal bolt of their tier. " +
                      $"RU: Колющий урон, {c.Russian.ToLowerInvariant()}; прибавляется к урону арбалета; меняется только урон, " +
                      $"рецепт прежний. До процента тира [Balance.Gear] WeaponBasePercentByTier (тир по AmmoTierByItem). " +
                      $"По умолчанию — стрела того же тира и материала +5,5%: дерево 23,2 (деревянная стрела 22), " +
                      $"бронза 33,8 (32), серебро 54,9 + SilverBoltSpiritDamage (52 + 20 духа), обсидиан 54,9 (52), " +
                      $"игла 65,4 (62); у качественной древесины и древней коры такой стрелы нет, они остаются " +
                      $"дешевле металлического болта своего тира."
                    : $"EN: Pierce damage of the {c.English.ToLowerInvariant()} before [Balance.Gear] WeaponBasePercentByTier. " +
                      $"Defaults wood 35, bronze 61, iron 95, silver 183, black metal 165 are counted back " +
                      $"from the vanilla Arbalest (200, Mistlands) with the tier percents, so each crossbow at " +
                      $"level 20 equals the next one at level 1; with other tier percents count them anew. " +
                      $"RU: Колющий урон, {c.Russian.ToLowerInvariant()}, до процента тира [Balance.Gear] WeaponBasePercentByTier. " +
                      $"Значения по умолчанию: дерево 35, бронза 61, железо 95, серебро 183, чёрный металл 165 — " +
                      $"посчитаны назад от ванильного Арбалета (200, Туманные земли) по процентам тиров, чтобы каждый " +
                      $"арбалет на 20-м уровне равнялся следующему на 1-м; при других процентах тиров их надо пересчитать.",
                synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 500f));
            // Keys in both tables reach Shared.Retune twice: first with the OldDefaults value,
            // then with the Defaults2032 value. WoodDamage, for example, goes through 30 and then
            // 40.
            if (OldDefaults.TryGetValue(c.DamageKey, out float old)) Shared.Retune(c.Damage, old);
            if (Defaults2032.TryGetValue(c.DamageKey, out float prev)) Shared.Retune(c.Damage, prev);
            // no recipe rebuild here: the damage is Apply's
            c.Damage.SettingChanged += (_, _) => Apply();
        }
        // Apply reads this only when GearScheme.Vanilla is false. With Vanilla on,
        // VanillaDamagePerLevel is used instead.
        _perLevel = ConfigCategories.BindConfig(config, Section, "DamagePerLevel", 3f,
            "EN: Used only where [Balance.Gear] WeaponPerLevelByTier / WeaponPercentPerLevelByTier is 0 for the crossbow's tier; " +
            "otherwise the crossbows grow like the other weapons of their tier. " +
            "Pierce damage the new crossbows gain with each upgrade level, 3 like the vanilla crossbows. " +
            "With the Forge caps by tier each one at its cap stays near the next one at level 1 and below the vanilla " +
            "Arbalest: wood 35-77 (level 15), bronze 75-132 (20), iron 110-182 (25), silver 145-232 (30), " +
            "black metal 185-287 (35); Arbalest 200-317 (40). RU: Действует, только где [Balance.Gear] " +
            "WeaponPerLevelByTier / WeaponPercentPerLevelByTier для тира арбалета равен 0; иначе арбалеты растут как " +
            "остальное оружие своего тира. " +
            "Сколько колющего урона новые арбалеты получают за каждый уровень улучшения, 3 — как у ванильных арбалетов. " +
            "С пределами Кузницы по тиру каждый на пределе остаётся около следующего на 1-м уровне и ниже ванильного Арбалета: " +
            "дерево 35–77 (15-й уровень), бронза 75–132 (20-й), железо 110–182 (25-й), серебро 145–232 (30-й), " +
            "чёрный металл 185–287 (35-й); Арбалет 200–317 (40-й).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 100f));
        // Hands the earlier default of 4 to Shared.Retune.
        Shared.Retune(_perLevel, 4f);
        // A percentage that Apply divides by 100 and multiplies into the silver crossbow's pierce
        // and its per-level pierce. At 25 and pierce 183, spirit is 45.75. The other crossbows get
        // spirit 0.
        _silverSpirit = ConfigCategories.BindConfig(config, Section, "SilverSpiritPercent", 25f,
            $"EN: Spirit damage of the silver crossbow on top of its pierce, in percent of SilverDamage " +
            $"(25: 183 pierce + 45.8 spirit before the tier percent); it grows with the upgrades like the pierce. " +
            $"Spirit hurts only the undead (draugr, skeletons, ghosts); the living take the pierce alone. " +
            $"0 turns it off. RU: Урон Духом серебряного арбалета сверх колющего, в процентах от SilverDamage " +
            $"(25: 183 колющего + 45,8 Духа до процента тира); растёт с улучшениями, как колющий. " +
            $"Дух ранит только нежить (драугров, скелетов, призраков); живым достаётся только колющий. 0 выключает.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 200f));
        _silverSpirit.SettingChanged += (_, _) => Apply();
        // A free-form string with no range check. DamageOf parses one part per crossbow on every
        // call, and a part that does not parse leaves that crossbow on its own damage key.
        _vanillaDamage = ConfigCategories.BindConfig(config, Section, "VanillaDamage", "40, 80, 130, 160, 190",
            "EN: With [Difficulty] GearDamage = Vanilla: pierce damage of the wooden, bronze, iron, silver and black " +
            "metal crossbows, comma-separated, in place of " +
            "WoodDamage...BlackmetalDamage (those are for GearDamage = Mod). Below the vanilla Arbalest (200). " +
            "RU: При [Difficulty] GearDamage = Vanilla: колющий урон деревянного, бронзового, железного, серебряного " +
            "и чёрнометаллического арбалетов через запятую вместо WoodDamage...BlackmetalDamage (те — для GearDamage = Mod). " +
            "Ниже ванильного Арбалета (200).", synced: true, order: order++);
        _vanillaPerLevel = ConfigCategories.BindConfig(config, Section, "VanillaDamagePerLevel", 3f,
            "EN: With [Difficulty] GearDamage = Vanilla: pierce damage the crossbows gain per upgrade level, 3 like the " +
            "vanilla crossbows. RU: При [Difficulty] GearDamage = Vanilla: сколько колющего урона арбалеты получают " +
            "за уровень улучшения, 3 — как у ванильных арбалетов.", synced: true, order: order++,
            acceptableValues: new AcceptableValueRange<float>(0f, 100f));
        _vanillaDamage.SettingChanged += (_, _) => Apply();
        _vanillaPerLevel.SettingChanged += (_, _) => Apply();
        // Takes effect only while Enabled is also true, as IronBoltMoved shows.
        _ironBoltAtForge = ConfigCategories.BindConfig(config, Section, "IronBoltAtForge", true,
            "EN: When true (and Enabled), the vanilla iron bolt is made at the forge, level 2, " +
            "from 10 wood, 1 iron and 2 feathers like the other metal bolts, and deals IronBoltDamage. " +
            "False keeps the vanilla bolt (black forge, 42). " +
            "RU: Если true (и Enabled), ванильный железный болт делается в кузнице 2-го уровня из " +
            "10 дерева, 1 железа и 2 перьев, как остальные металлические болты, и наносит IronBoltDamage. " +
            "False оставляет ванильный болт (чёрная кузница, 42).", synced: true, order: order++);
        // The iron bolt's damage key is moved into the Bolts section before it is bound there.
        ConfigCategories.MoveKey(config, Section, "IronBoltDamage", BoltSection, "IronBoltDamage");
        _ironBoltDamage = ConfigCategories.BindConfig(config, BoltSection, "IronBoltDamage", 44f,
            "EN: Pierce damage of the iron bolt while IronBoltAtForge is on, before [Balance.Gear] " +
            "WeaponBasePercentByTier. Default 44.3: the iron arrow (42) +5.5%; vanilla is 42. " +
            "RU: Колющий урон железного болта, пока включён IronBoltAtForge, до процента тира " +
            "[Balance.Gear] WeaponBasePercentByTier. По умолчанию 44,3: железная стрела (42) +5,5%; " +
            "в ванили 42.", synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 500f));
        // Hands 40 and then 48 to Shared.Retune as earlier defaults of IronBoltDamage.
        Shared.Retune(_ironBoltDamage, 40f);
        Shared.Retune(_ironBoltDamage, 48f);
        // the vanilla bolts' config entries, one per prefab
        ConfigCategories.MoveKey(config, Section, "BlackMetalBoltDamage", BoltSection, "BlackMetalBoltDamage");
        // One entry per vanilla bolt, all in the Bolts section. Each value is written to the game
        // prefab by ApplyVanillaBolts.
        foreach (VanillaBolt b in VanillaBolts)
        {
            b.Damage = ConfigCategories.BindConfig(config, BoltSection, b.Key, b.Default,
                $"EN: Pierce damage of the {b.English} while [Crossbows] Enabled is on, before " +
                $"[Balance.Gear] WeaponBasePercentByTier. Default: the arrow of its tier ({b.Arrow}) +5.5%. " +
                $"RU: Колющий урон, {b.Russian}, пока включён [Crossbows] Enabled, до процента тира " +
                $"[Balance.Gear] WeaponBasePercentByTier. По умолчанию — стрела его тира ({b.Arrow}) +5,5%.",
                synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 500f));
            // Only entries with a positive Old are retuned. In the table that is the black metal
            // bolt, with 68.
            if (b.Old > 0) Shared.Retune(b.Damage, b.Old);
            // Vanilla bolt damage is written by ApplyVanillaBolts, and only EnsureRecipes calls
            // it, so Apply alone would not update it.
            b.Damage.SettingChanged += (_, _) => EnsureRecipes();
        }
        // Apply writes this as the silver bolt's spirit, clamped to 0 to 500, leaving its pierce
        // to SilverBoltDamage.
        _silverBoltSpirit = ConfigCategories.BindConfig(config, BoltSection, "SilverBoltSpiritDamage", 21.1f,
            $"EN: Spirit damage of the silver bolt on top of SilverBoltDamage, before the tier percent. " +
            $"Default 21.1: the silver arrow's 20 spirit +5.5%. " +
            $"RU: Урон духом серебряного болта сверх SilverBoltDamage, до процента тира. " +
            $"По умолчанию 21,1: 20 духа серебряной стрелы +5,5%.", synced: true, order: order++,
            acceptableValues: new AcceptableValueRange<float>(0f, 500f));

        // The per-level value and the silver bolt's spirit live on the new items only, so Apply is
        // enough for them.
        _perLevel.SettingChanged += (_, _) => Apply();
        // The iron bolt's damage is written inside MoveIronBolt, so this change goes through
        // EnsureRecipes.
        _ironBoltDamage.SettingChanged += (_, _) => EnsureRecipes();
        _silverBoltSpirit.SettingChanged += (_, _) => Apply();
        // Switching Enabled or IronBoltAtForge changes recipes and vanilla prefabs, so both call
        // EnsureRecipes, and EnsureRecipes also runs Apply.
        _enabled.SettingChanged += (_, _) => EnsureRecipes();
        _ironBoltAtForge.SettingChanged += (_, _) => EnsureRecipes();
    }

    /// <summary>
    /// True while the entry is not yet bound.
    /// </summary>
    private static bool Enabled => _enabled == null || _enabled.Value;
    /// <summary>
    /// False when Enabled is off, even if IronBoltAtForge is on, so turning Enabled off also
    /// restores the iron bolt.
    /// </summary>
    private static bool IronBoltMoved => Enabled && _ironBoltAtForge != null && _ironBoltAtForge.Value;

    /// <summary>
    /// Safe to call repeatedly. Once any item is registered, later calls only re-run EnsureRecipes.
    /// </summary>
    internal static void Register()
    {
        // Without Jotunn's PrefabManager nothing can be cloned yet.
        if (PrefabManager.Instance == null) return;
        // The items already exist, so only the recipes and vanilla bolts are refreshed.
        if (_registered) { EnsureRecipes(); return; }
        try
        {
            // Returns without setting _registered when any donor or ingredient prefab is missing,
            // so a later Register call tries again.
            if (!SummonStaff.HasPrefabs(CrossbowDonor, BoltDonor, "Wood", "DeerHide", "LeatherScraps",
                "Bronze", "FineWood", "Iron", "ElderBark", "Root", "Silver", "WolfPelt", "WolfFang", "BlackMetal", "LinenThread",
                "Feathers", "Obsidian", "Needle", "Upgrader0Weapon", "Upgrader1Weapon", "Upgrader2Weapon", "Upgrader3Weapon",
                "Upgrader4Weapon"))
                return;
            // chop per pierce, taken from the Arbalest
            ItemDrop refBow = PrefabManager.Instance.GetPrefab(CrossbowDonor)?.GetComponent<ItemDrop>();
            // The share is chop divided by pierce, so a donor with chop 140 and pierce 200 gives
            // 0.7. With no positive pierce, the 0.7 default stays.
            if (refBow?.m_itemData?.m_shared is { } arbalest && arbalest.m_damages.m_pierce > 0)
                _chopShare = arbalest.m_damages.m_chop / arbalest.m_damages.m_pierce;
            // Adds the name and description strings that the "$" tokens in AddItem point to.
            Shared.AddTexts(Texts());
            int count = 0;
            foreach (Kind kind in Kinds) if (AddItem(kind)) count++;
            // Counts as registered when at least one Kind was added. If none was added, the next
            // Register call retries all of them.
            _registered = count > 0;
            // Apply runs first so damage is set even when ObjectDB is not up and EnsureRecipes
            // returns at once.
            Apply();
            EnsureRecipes();
            Shared.Log.LogInfo($"QUAVETO: {count} crossbows and bolts registered.");
        }
        catch (Exception e) { Shared.Log.LogError("QUAVETO: crossbows failed. " + e); }
    }

    /// <summary>
    /// Clones the donor, names it, recolors its icon and model, gives a bolt its own recolored
    /// projectile, and registers it with ItemManager. It returns false when the clone has no shared
    /// data or registration fails.
    /// </summary>
    private static bool AddItem(Kind kind)
    {
        // Bolts are crafted 20 at a time and have no repair station. Crossbows craft one and are
        // repaired at the station they are crafted at.
        ItemConfig config = new() { Name = "$" + kind.Token, Description = "$" + kind.Token + "_desc",
            CraftingStation = kind.Station, RepairStation = kind.Bolt ? null : kind.Station,
            MinStationLevel = kind.Level, Amount = kind.Bolt ? 20 : 1 };
        foreach ((string prefab, int amount, int perLevel) in kind.Resources)
            config.AddRequirement(prefab, amount, perLevel);
        // A bolt is cloned from BoltIron and a crossbow from the Arbalest, under the Kind's own
        // prefab name.
        CustomItem item = new(kind.Prefab, kind.Bolt ? BoltDonor : CrossbowDonor, config);
        ItemDrop.ItemData.SharedData shared = item.ItemDrop?.m_itemData?.m_shared;
        if (shared == null) return false;
        // Name and description point to the tokens that Texts registers.
        shared.m_name = "$" + kind.Token;
        shared.m_description = "$" + kind.Token + "_desc";
        // Stored so Apply can write damage into this item later.
        kind.Shared = shared;
        // The cloned item still points at the donor's projectile prefab, so recoloring that one
        // would change the donor's shots too. A bolt therefore gets its own projectile clone
        // first.
        if (kind.Bolt)
        {
            // the bolt's projectile: a recolored clone of the donor's
            GameObject donorBolt = shared.m_attack?.m_attackProjectile;
            if (donorBolt != null)
            {
                // Named after the item with the suffix _projectile, and recolored with the same
                // Color as the item.
                GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(kind.Prefab + "_projectile", donorBolt);
                if (projectile != null)
                {
                    StaffIcons.RecolorModel(projectile, kind.Color, kind.Prefab + "_projectile");
                    PrefabManager.Instance.AddPrefab(projectile);
                    shared.m_attack.m_attackProjectile = projectile;
                }
            }
        }
        // Only bolts have an IconDonor, so crossbows always take the else branch and recolor their
        // own Arbalest icon with Color.
        Sprite[] icons = kind.IconDonor == null ? null
            : PrefabManager.Instance.GetPrefab(kind.IconDonor)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
        if (icons != null && icons.Length > 0 && icons[0] != null && kind.Icon != null)
        {
            // A single icon, the donor's first one, which StaffIcons.Apply then recolors with the
            // Kind's Icon function.
            shared.m_icons = [icons[0]];
            StaffIcons.Apply(item.ItemDrop, kind.Icon, kind.Prefab);
        }
        else StaffIcons.Apply(item.ItemDrop, kind.Color, kind.Prefab);
        // The dropped item's model is recolored no matter which icon path was taken.
        StaffIcons.RecolorModel(item.ItemPrefab, kind.Color, kind.Prefab);
        if (!ItemManager.Instance.AddItem(item))
        {
            // Clearing Shared keeps Apply from writing into an item the game does not know.
            Shared.Log.LogError("QUAVETO: failed to register " + kind.Prefab);
            kind.Shared = null;
            return false;
        }
        return true;
    }

    /// <summary>(Re-)applies the configured damage (VanillaDamage with GearDamage = Vanilla)
    /// to the crossbows and bolts</summary>
    internal static void Apply()
    {
        // Picks the damage scheme once for the whole pass, so every Kind uses the same scheme.
        bool vanilla = GearScheme.Vanilla;
        // Takes the per-level value from the scheme's own config entry, clamped to 0 to 100, or 3
        // when the entry is not bound.
        float perLevel = vanilla ? Mathf.Clamp(_vanillaPerLevel?.Value ?? 3f, 0f, 100f)
            : Mathf.Clamp(_perLevel?.Value ?? 3f, 0f, 100f);
        // An empty or missing VanillaDamage splits to one empty part, which never parses, so every
        // crossbow falls back to its own key.
        string[] parts = (_vanillaDamage?.Value ?? string.Empty).Split(',');
        foreach (Kind kind in Kinds)
        {
            if (kind.Shared == null) continue;
            float pierce = DamageOf(kind, vanilla, parts);
            kind.Shared.m_damages.m_pierce = pierce;
            // Only the silver bolt gets spirit. The other bolts keep whatever spirit the donor
            // gave them.
            if (kind.Bolt && kind.DamageKey == "SilverBoltDamage")
                kind.Shared.m_damages.m_spirit = Mathf.Clamp(_silverBoltSpirit?.Value ?? 21.1f, 0f, 500f);
            // Bolts keep the donor's chop and per-level damage. Only crossbows get the chop share,
            // spirit and per-level values below.
            if (kind.Bolt) continue;
            float silverSpirit = kind.DamageKey == "SilverDamage"
                ? Mathf.Clamp(_silverSpirit?.Value ?? 25f, 0f, 200f) / 100f : 0f;
            // Chop follows pierce by the Arbalest's share. Iron's 95 pierce at the default 0.7
            // gives 66.5 chop.
            kind.Shared.m_damages.m_chop = pierce * _chopShare;
            // Non-silver crossbows get 0 spirit, which also clears any spirit a donor or an
            // earlier pass left behind.
            kind.Shared.m_damages.m_spirit = pierce * silverSpirit;
            // Replaces the whole per-level set, so damage types not named here become 0. With
            // perLevel 3 and silver at 25%, this gives pierce 3, chop 2.1 and spirit 0.75.
            kind.Shared.m_damagesPerLevel = new HitData.DamageTypes
            {
                m_pierce = perLevel, m_chop = perLevel * _chopShare, m_spirit = perLevel * silverSpirit,
            };
        }
        // The other weapons and ArmorLevels run after this, once the crossbow values here are
        // already updated.
        HeavyCrossbow.Apply();
        Ballista.ApplyDamage();
        ArmorLevels.Apply();
    }

    /// <summary>
    /// Returns the configured pierce clamped to 1 to 500. Under the vanilla scheme a crossbow takes
    /// its VanillaDamage part instead, but only when that part exists and parses.
    /// </summary>
    private static float DamageOf(Kind kind, bool vanilla, string[] vanillaParts)
    {
        float damage = Mathf.Clamp(kind.Damage?.Value ?? kind.DefaultDamage, 1f, 500f);
        // Bolts get -1, so the vanilla branch never applies to them.
        int source = kind.Bolt ? -1 : Array.IndexOf(CrossbowKeys, kind.DamageKey);
        // Missing parts keep the configured value: with "40, 80", IronDamage (index 2) stays on
        // its own key. The part is parsed with the invariant culture, so "95.5" reads as 95.5.
        if (vanilla && source >= 0 && source < vanillaParts.Length
            && float.TryParse(vanillaParts[source].Trim(), NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float value))
            damage = Mathf.Clamp(value, 1f, 500f);
        return damage;
    }

    /// <summary>The black metal crossbow's pierce under the current damage scheme</summary>
    internal static float BlackmetalDamage
    {
        get
        {
            // The 165 fallback equals the black metal crossbow's default in Kinds.
            Kind kind = Array.Find(Kinds, k => k.DamageKey == "BlackmetalDamage");
            return kind == null ? 165f : DamageOf(kind, GearScheme.Vanilla, (_vanillaDamage?.Value ?? string.Empty).Split(','));
        }
    }

    /// <summary>The crossbows' pierce per upgrade level under the current damage scheme</summary>
    internal static float DamagePerLevel => GearScheme.Vanilla
        ? Mathf.Clamp(_vanillaPerLevel?.Value ?? 3f, 0f, 100f)
        : Mathf.Clamp(_perLevel?.Value ?? 3f, 0f, 100f);
    /// <summary>The black metal bolt's pierce: the configured one while Enabled, otherwise the game's own
    /// (62 while it is not known yet)</summary>
    internal static float BlackMetalBoltDamage
    {
        get
        {
            // Index 0 is the black metal bolt in VanillaBolts.
            VanillaBolt bolt = VanillaBolts[0];
            return Enabled ? Mathf.Clamp(bolt.Damage?.Value ?? bolt.Default, 1f, 500f)
                : (bolt.GamePierce > 0 ? bolt.GamePierce : 62f);
        }
    }

    /// <summary>Toggles the mod's recipes by Enabled, moves the vanilla iron bolt to the forge by
    /// IronBoltAtForge and sets the vanilla bolts' damage</summary>
    internal static void EnsureRecipes()
    {
        // Recipes and vanilla prefabs are found through ObjectDB, so nothing is done before it
        // exists.
        if (ObjectDB.instance == null) return;
        // Damage goes first so the new items are up to date even when their recipes are missing.
        Apply();
        foreach (Kind kind in Kinds)
        {
            Recipe recipe = RecipeOf(kind.Prefab);
            if (recipe == null) continue;
            // The recipe is only disabled, not removed, so items already made stay in the world.
            recipe.m_enabled = Enabled;
            // Any requirement whose item name starts with "Upgrader" gets m_upgraderResource set.
            // This runs on every call, whatever Enabled is.
            foreach (Piece.Requirement req in recipe.m_resources ?? [])
                if (req?.m_resItem != null && req.m_resItem.name.StartsWith("Upgrader", StringComparison.Ordinal))
                    req.m_upgraderResource = true;
        }
        // Both steps read Enabled again, so switching it off returns the iron bolt and the vanilla
        // bolts to their game values.
        MoveIronBolt();
        ApplyVanillaBolts();
        ArmorLevels.Apply();
    }

    /// <summary>Sets the vanilla bolts' pierce: the configured values while Enabled, otherwise the
    /// prefab's own, remembered unscaled</summary>
    private static void ApplyVanillaBolts()
    {
        foreach (VanillaBolt b in VanillaBolts)
        {
            // A bolt whose prefab is not in ObjectDB is skipped and keeps its earlier state.
            ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(b.Prefab)
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared == null) continue;
            // The game pierce is captured once per shared-data instance, through
            // ArmorLevels.Unscaled, before this method writes to it. Restoring it later does not
            // bring back a value this mod wrote.
            if (shared != b.Shared)
            {
                b.Shared = shared;
                b.GamePierce = ArmorLevels.Unscaled(shared).m_pierce;
            }
            // While Enabled, the clamped config value is used; otherwise the remembered game
            // value. If GamePierce was never read, the loop has already skipped this bolt.
            shared.m_damages.m_pierce = Enabled ? Mathf.Clamp(b.Damage?.Value ?? b.Default, 1f, 500f) : b.GamePierce;
        }
    }

    /// <summary>
    /// Stays -1 until MoveIronBolt has read the iron bolt's unscaled pierce from its shared data.
    /// </summary>
    private static float _ironBoltPierce = -1f;

    /// <summary>Moves the vanilla iron bolt to the forge with its own recipe and damage while
    /// IronBoltMoved; otherwise restores the remembered recipe and unscaled pierce.</summary>
    private static void MoveIronBolt()
    {
        // Needs both the recipe and the shared data. If either is missing, the iron bolt is left
        // as it is.
        Recipe recipe = RecipeOf(BoltDonor);
        ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(BoltDonor)
            ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        if (recipe == null || shared == null) return;
        // Takes a snapshot of the station, level and resources whenever a new recipe instance
        // appears. This happens before any change, so the else branch can put them back.
        if (recipe != _ironBoltRecipe)
        {
            _ironBoltRecipe = recipe;
            _ironBoltStation = recipe.m_craftingStation;
            _ironBoltLevel = recipe.m_minStationLevel;
            _ironBoltResources = recipe.m_resources;
        }
        // Same snapshot rule for pierce, taken unscaled through ArmorLevels.Unscaled.
        if (shared != _ironBoltShared)
        {
            _ironBoltShared = shared;
            _ironBoltPierce = ArmorLevels.Unscaled(shared).m_pierce;
        }
        CraftingStation forge = PrefabManager.Instance?.GetPrefab(Jotunn.Configs.CraftingStations.Forge)
            ?.GetComponent<CraftingStation>();
        // Null when the forge or any ingredient is missing. The method then takes the restore
        // branch even if IronBoltMoved is true.
        Piece.Requirement[] forgeRequirements = forge == null ? null : Requirements(("Wood", 10), ("Iron", 1), ("Feathers", 2));
        if (IronBoltMoved && forgeRequirements != null)
        {
            recipe.m_craftingStation = forge;
            // Forge level 2, with 10 wood, 1 iron and 2 feathers and no extra cost per level.
            recipe.m_minStationLevel = 2;
            recipe.m_resources = forgeRequirements;
            // Clamped to 1 to 500, with 40 when the entry is not bound.
            shared.m_damages.m_pierce = Mathf.Clamp(_ironBoltDamage?.Value ?? 40f, 1f, 500f);
        }
        else
        {
            // Puts back the snapshot, so turning the option off undoes the move made earlier in
            // the same session.
            recipe.m_craftingStation = _ironBoltStation;
            recipe.m_minStationLevel = _ironBoltLevel;
            recipe.m_resources = _ironBoltResources;
            shared.m_damages.m_pierce = _ironBoltPierce;
        }
    }

    /// <summary>
    /// All or nothing: one ingredient missing from ObjectDB makes the whole list null, so a partial
    /// recipe is never set.
    /// </summary>
    private static Piece.Requirement[] Requirements(params (string Prefab, int Amount)[] items)
    {
        List<Piece.Requirement> list = [];
        foreach ((string prefab, int amount) in items)
        {
            ItemDrop item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (item == null) return null;
            // Marks each ingredient as given back when the item is deconstructed, with no extra
            // amount per level.
            list.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = 0, m_recover = true });
        }
        return [.. list];
    }

    /// <summary>
    /// Null when ObjectDB, the prefab, its ItemDrop or the recipe is missing. Callers skip the item
    /// in that case.
    /// </summary>
    private static Recipe RecipeOf(string prefab)
    {
        ItemDrop item = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        return item?.m_itemData == null ? null : ObjectDB.instance.GetRecipe(item.m_itemData);
    }

    /// <summary>
    /// The iron bolt's recipe and shared data as MoveIronBolt first saw them, kept for restoring.
    /// They refresh only when ObjectDB hands out new instances.
    /// </summary>
    private static Recipe _ironBoltRecipe;
    private static CraftingStation _ironBoltStation;
    private static int _ironBoltLevel;
    private static Piece.Requirement[] _ironBoltResources;
    private static ItemDrop.ItemData.SharedData _ironBoltShared;

    /// <summary>
    /// Each color has the Action&lt;float[], int, int&gt; signature of Kind.Color and passes an RGB
    /// tint and two further factors to IconRecolor.TintNeutrals.
    /// </summary>
    private static void WoodColor(float[] px, int width, int height) => IconRecolor.TintNeutrals(px, 0.66f, 0.50f, 0.33f, 0.85f, 0.35f);
    private static void FineWoodColor(float[] px, int width, int height) => IconRecolor.TintNeutrals(px, 0.74f, 0.60f, 0.42f, 0.85f, 0.35f);
    private static void ElderBarkColor(float[] px, int width, int height) => IconRecolor.TintNeutrals(px, 0.48f, 0.45f, 0.32f, 0.85f, 0.35f);
    private static void BronzeColor(float[] px, int width, int height) => IconRecolor.TintNeutrals(px, 0.80f, 0.52f, 0.30f, 0.85f, 0.30f);
    private static void IronColor(float[] px, int width, int height) => IconRecolor.TintNeutrals(px, 0.46f, 0.48f, 0.53f, 0.70f, 0.30f);
    private static void SilverColor(float[] px, int width, int height) => IconRecolor.TintNeutrals(px, 0.62f, 0.65f, 0.72f, 0.85f, 0.30f);
    private static void BlackMetalColor(float[] px, int width, int height) => IconRecolor.TintNeutrals(px, 0.30f, 0.36f, 0.34f, 0.80f, 0.30f);
    private static void ObsidianColor(float[] px, int width, int height) => IconRecolor.TintNeutrals(px, 0.26f, 0.20f, 0.36f, 0.9f, 0.30f);
    private static void NeedleColor(float[] px, int width, int height) => IconRecolor.TintNeutrals(px, 0.82f, 0.76f, 0.56f, 0.85f, 0.35f);

    /// <summary>
    /// Two localization entries per Kind: the name under its token and the description under token
    /// + "_desc". These match the "$" keys set in AddItem.
    /// </summary>
    private static IEnumerable<(string key, string en, string ru)> Texts()
    {
        foreach (Kind kind in Kinds)
        {
            yield return (kind.Token, kind.English, kind.Russian);
            yield return (kind.Token + "_desc", kind.DescriptionEnglish, kind.DescriptionRussian);
        }
    }
}

/*
 * Adds four optional biome-tier mage sets (hood, robe, leggings, cape) by cloning vanilla item
 * prefabs, tinting them and clearing their own effects and set data. Bind creates the config
 * entries, and any change to them schedules one deferred EnsureRecipes through Changed. Register
 * clones the items once prefabs exist. EnsureRecipes does nothing until Register has succeeded; it
 * is called from Register, from config changes and after ZNetScene.Awake, and it pushes the
 * configured regen, armor, set bonus and recipe costs into the shared item data and recipes. Each
 * piece's max eitr is kept in RobePiece.Eitr and added by a postfix on Player.GetTotalFoodValue,
 * found through the ByShared map; the set's eitr counts only while the set's status effect is
 * active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO;

/// <summary>
///     Optional sets in the vanilla mage's family, made from each biome's materials:
///     a hood, a robe, leggings and a cape each, at the workbench.
///     Per piece - max eitr and more eitr regeneration; a whole set (hood, robe,
///     leggings and cape) can add a set bonus. Armor is about half of the biome's heavy
///     set, with no speed penalty. Upgrades and the Forge of Potential are as for any
///     other armor of the tier; pieces already made keep working when the set is off.
/// </summary>
internal static class MageRobes
{
    /// <summary>
    /// Section of the master switch; each set's own entries go under "MageRobes." plus its Key.
    /// </summary>
    private const string Section = "MageRobes";

    /// <summary>
    /// Static defaults, bound config entries and runtime objects for one biome set; each default is
    /// used when its entry is null, and the list defaults also when the value can't be parsed.
    /// </summary>
    private sealed class RobeSet
    {
        internal string Key;
        /// <summary>
        /// Picks the "Upgrader{Tier}Armor" prefab that EnsureRecipes hands to RewriteRecipe as the
        /// idol.
        /// </summary>
        internal int Tier;
        /// <summary>
        /// Minimum workbench level, given in the ItemConfig and set again on every RewriteRecipe.
        /// </summary>
        internal int StationLevel;
        internal string English;
        internal string Russian;
        /// <summary>
        /// Name of the set effect; when null, as for Mountains and Plains, Texts names the effect
        /// after the set itself.
        /// </summary>
        internal string BonusEnglish;
        internal string BonusRussian;
        internal float Armor;
        /// <summary>
        /// Comma-separated per-slot values in Slot order, turned by Numbers into exactly four
        /// floats.
        /// </summary>
        internal string Eitr;
        internal string Regen;
        /// <summary>
        /// Zero for Mountains and Plains, so those have no set bonus and HasSet is false unless
        /// configured.
        /// </summary>
        internal float SetEitr;
        internal float SetRegen;
        internal string[] Recipes; // hood, robe, leggings, cape.
        /// <summary>
        /// Prefab cloned for the cape slot; the other slots clone BodyDonors.
        /// </summary>
        internal string CapeDonor;
        /// <summary>
        /// Recolor callback over a float pixel buffer, used for the icons, the model and the armor
        /// material of the non-cape pieces.
        /// </summary>
        internal Action<float[], int, int> Color;
        /// <summary>Tint of the cape; the other pieces use Color.</summary>
        internal Action<float[], int, int> CapeColor;
        /// <summary>
        /// Hue given to BossGear.RecolorGlow; only non-cape pieces get it.
        /// </summary>
        internal float GlowHue;
        internal string[] PieceEnglish;
        internal string[] PieceRussian;
        internal string DescEnglish;
        internal string DescRussian;
        internal ConfigEntry<float> ArmorEntry;
        internal ConfigEntry<string> EitrEntry;
        internal ConfigEntry<string> RegenEntry;
        internal ConfigEntry<float> SetEitrEntry;
        internal ConfigEntry<float> SetRegenEntry;
        /// <summary>
        /// Created in Register by MakeEffect; EffectHash is its name hash and stays 0 until then,
        /// which EitrPatch checks.
        /// </summary>
        internal SE_Stats Effect;
        internal int EffectHash;
        /// <summary>
        /// RecipeEntries and Pieces are indexed by (int)Slot; a Pieces slot stays null when
        /// AddPiece failed for it.
        /// </summary>
        internal readonly ConfigEntry<string>[] RecipeEntries = new ConfigEntry<string>[4];
        internal readonly RobePiece[] Pieces = new RobePiece[4];
        /// <summary>
        /// Common m_setName of the four pieces; Key "Swamp" gives "quaveto_mage_swamp".
        /// </summary>
        internal string SetName => "quaveto_mage_" + Key.ToLowerInvariant();
        /// <summary>
        /// Negative config values count as 0; the field default applies only while the entry is
        /// unbound.
        /// </summary>
        internal float SetEitrValue => Mathf.Max(0f, SetEitrEntry?.Value ?? SetEitr);
        internal float SetRegenValue => Mathf.Max(0f, SetRegenEntry?.Value ?? SetRegen);
        /// <summary>
        /// With both bonuses at 0, EnsureRecipes clears set name, size and effect, so the four
        /// pieces are not treated as a set.
        /// </summary>
        internal bool HasSet => SetEitrValue > 0f || SetRegenValue > 0f;
    }

    /// <summary>
    /// Order matches SlotKeys, the recipe arrays, PieceEnglish/PieceRussian and the per-slot number
    /// lists; casts between int and Slot depend on it.
    /// </summary>
    private enum Slot
    {
        Hood,
        Robe,
        Legs,
        Cape
    }

    /// <summary>
    /// One registered item; its Shared instance is the key under which the patches find it in
    /// ByShared.
    /// </summary>
    private sealed class RobePiece
    {
        internal RobeSet Set;
        internal Slot Slot;
        internal string Prefab;
        internal string Donor;
        internal string Token;
        internal ItemDrop.ItemData.SharedData Shared;
        internal GameObject Item;
        /// <summary>
        /// Max eitr this piece adds, written by EnsureRecipes and read by EitrPatch and
        /// TooltipPatch.
        /// </summary>
        internal float Eitr;
    }

    /// <summary>
    /// Builds prefab names, tokens and config keys; Legs of Swamp gives prefab
    /// "QUAVETO_MageLegsSwamp" and token "item_quaveto_mage_legs_swamp".
    /// </summary>
    private static readonly string[] SlotKeys = { "Hood", "Robe", "Legs", "Cape" };

    /// <summary>
    /// Four fixed sets, tiers 1 to 4 at workbench levels 2 to 5.
    /// </summary>
    private static readonly RobeSet[] Sets =
    {
        new()
        {
            Key = "BlackForest", Tier = 1, StationLevel = 2,
            English = "Seiðr Apprentice's Garb", Russian = "Одеяние ученика сейда",
            BonusEnglish = "Apprentice Mage", BonusRussian = "Маг-ученик",
            Armor = 4f, Eitr = "2, 3, 3, 2", Regen = "2, 3, 3, 2", SetEitr = 40f, SetRegen = 30f,
            // Hood, robe, leggings, cape.
            Recipes = new[]
            {
                "DeerHide:4, TrollHide:2, GreydwarfEye:4",
                "DeerHide:6, TrollHide:4, Thistle:5, Bronze:2",
                "DeerHide:5, TrollHide:3, Thistle:3",
                "TrollHide:6, GreydwarfEye:5, Thistle:5"
            },
            CapeDonor = "CapeTrollHide", Color = ApprenticeColor, CapeColor = ApprenticeCapeColor,
            GlowHue = 0.78f,
            PieceEnglish = new[] { "Apprentice's Hood", "Apprentice's Robe", "Apprentice's Leggings", "Apprentice's Cape" },
            PieceRussian = new[] { "Капюшон ученика сейда", "Мантия ученика сейда", "Штаны ученика сейда", "Плащ ученика сейда" },
            DescEnglish = "Deer hide and troll leather stitched with thistle. The first garb of one who learns seiðr.",
            DescRussian = "Оленья шкура и кожа тролля, прошитые чертополохом. Первое одеяние того, кто учится сейду."
        },
        new()
        {
            Key = "Swamp", Tier = 2, StationLevel = 3,
            English = "Bog Völva's Garb", Russian = "Одеяние болотной вёльвы",
            BonusEnglish = "Völva Mage", BonusRussian = "Маг Вёльвы",
            Armor = 7f, Eitr = "2, 3, 3, 2", Regen = "2, 3, 3, 2", SetEitr = 40f, SetRegen = 40f,
            // Hood, robe, leggings, cape: the swamp tier - troll leather, ooze, bloodbag.
            Recipes = new[]
            {
                "TrollHide:3, Ooze:4, Guck:3",
                "TrollHide:5, Bloodbag:4, Ooze:5, Iron:3",
                "TrollHide:4, Bloodbag:3, Ooze:3, Iron:2",
                "TrollHide:8, Bloodbag:5, Ooze:5"
            },
            CapeDonor = "CapeTrollHide", Color = BogColor, CapeColor = BogCapeColor, GlowHue = 0.83f,
            PieceEnglish = new[] { "Bog Völva's Hood", "Bog Völva's Robe", "Bog Völva's Leggings", "Bog Völva's Cape" },
            PieceRussian = new[] { "Капюшон болотной вёльвы", "Мантия болотной вёльвы", "Штаны болотной вёльвы", "Плащ болотной вёльвы" },
            DescEnglish = "Dark cloth soaked in ooze and blood. The swamp seeresses wear nothing else.",
            DescRussian = "Тёмная ткань, пропитанная слизью и кровью. Болотные провидицы не носят ничего другого."
        },
        new()
        {
            Key = "Mountains", Tier = 3, StationLevel = 4,
            English = "Frost Völva's Garb", Russian = "Одеяние ледяной вёльвы",
            Armor = 10f, Eitr = "13, 15, 14, 13", Regen = "13, 15, 14, 13",
            Recipes = new[]
            {
                "WolfPelt:3, FreezeGland:3, Silver:2",
                "WolfPelt:5, FreezeGland:4, Silver:4, Crystal:2",
                "WolfPelt:4, FreezeGland:3, Silver:3",
                "WolfPelt:6, Silver:4, FreezeGland:4, TrophyWolf:1"
            },
            // There is no restyle shoulder cape in the mountains; the wolf cloak is the match.
            CapeDonor = "CapeWolf", Color = FrostColor, CapeColor = FrostCapeColor, GlowHue = 0.70f,
            PieceEnglish = new[] { "Frost Völva's Hood", "Frost Völva's Robe", "Frost Völva's Leggings", "Frost Völva's Cape" },
            PieceRussian = new[] { "Капюшон ледяной вёльвы", "Мантия ледяной вёльвы", "Штаны ледяной вёльвы", "Плащ ледяной вёльвы" },
            DescEnglish = "Wolf fur and silver thread with runes of ice. Cold to the touch, it hums with eitr.",
            DescRussian = "Волчий мех и серебряная нить с ледяными рунами. Холодное на ощупь, гудит от эйтра."
        },
        new()
        {
            Key = "Plains", Tier = 4, StationLevel = 5,
            English = "Goði's Garb", Russian = "Одеяние годи",
            Armor = 13f, Eitr = "15, 15, 15, 15", Regen = "15, 15, 15, 15",
            Recipes = new[]
            {
                "LinenThread:10, LoxPelt:1, Needle:4",
                "LinenThread:20, LoxPelt:2, BlackMetal:4, Needle:6",
                "LinenThread:15, LoxPelt:2, BlackMetal:3",
                "WolfPelt:4, LinenThread:15, Needle:6, BlackMetal:2"
            },
            CapeDonor = "CapeWolf", Color = GodiColor, CapeColor = GodiCapeColor, GlowHue = 0.78f,
            PieceEnglish = new[] { "Goði's Hood", "Goði's Robe", "Goði's Leggings", "Goði's Cape" },
            PieceRussian = new[] { "Капюшон годи", "Мантия годи", "Штаны годи", "Плащ годи" },
            DescEnglish = "Fine linen in purple and gold, as a priest of the old gods wears at the blót.",
            DescRussian = "Тонкий лён в пурпуре и золоте — так одевается жрец старых богов на блот."
        }
    };

    /// <summary>The three ready body pieces that the robes copy; the cape has its own model.</summary>
    private static readonly string[] BodyDonors = { "HelmetMage", "ArmorMageChest", "ArmorMageLegs" };

    /// <summary>
    /// Null before Bind; Enabled then reads as true.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    /// <summary>
    /// Set once at least one piece is added; gates EnsureRecipes and turns later Register calls
    /// into a refresh.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// True while a refresh is scheduled, so several setting changes lead to one EnsureRecipes.
    /// </summary>
    private static bool _pending;
    private static bool Enabled => _enabled == null || _enabled.Value;

    /// <summary>
    /// Handler for every bound entry; later changes before the scheduled run are dropped, since
    /// EnsureRecipes reads all entries afresh when it runs.
    /// </summary>
    private static void Changed(object sender, EventArgs args)
    {
        if (_pending) return;
        _pending = true;
        AffixEffects.After(0f, () =>
        {
            // Cleared before the refresh so that a change raised during or after it can schedule
            // another.
            _pending = false;
            EnsureRecipes();
        });
    }

    internal static void Bind(ConfigFile config)
    {
        // Off by default; it only decides each recipe's m_enabled in RewriteRecipe, while Register
        // adds the items either way.
        _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", false,
            "EN: When true, adds mage robes and capes for the Black Forest, the Swamp, " +
            "the Mountains and the Plains, made at the workbench: each piece gives max " +
            "eitr and eitr regeneration, a whole Black Forest or Swamp set (hood, robe, " +
            "leggings and cape) gives a set bonus. Armor is about half the biome's heavy " +
            "set, with no speed penalty; upgrades and the Forge of Potential as for any " +
            "armor of the tier. False: no recipes; pieces already made stay and keep " +
            "working. The server value wins. " +
            "RU: Если true, добавляет одеяния магов и плащи для Чёрного леса, Болота, Гор " +
            "и Равнин, делаются на верстаке: каждая часть даёт запас эйтра и его " +
            "восстановление, полный комплект Чёрного леса или Болота (капюшон, мантия, " +
            "штаны и плащ) даёт бонус комплекта. Броня — примерно половина тяжёлого набора " +
            "биома, без штрафа к скорости; улучшения и Кузница возможностей — как у любой " +
            "брони этого тира. False — рецептов нет; уже сделанные вещи остаются и " +
            "работают. Решает сервер.", true, 1);
        // Toggling reruns EnsureRecipes, which switches every robe recipe on or off.
        _enabled.SettingChanged += Changed;

        foreach (RobeSet set in Sets)
        {
            // Order counts up per set: Armor 1, EitrByPiece 2, EitrRegenByPiece 3, SetEitr 4,
            // SetEitrRegen 5, then Hood to Cape recipes 6 to 9.
            string section = "MageRobes." + set.Key;
            int order = 1;
            set.ArmorEntry = ConfigCategories.BindConfig(config, section, "Armor", set.Armor,
                $"EN: Armor of the hood, the robe and the leggings of {set.English} at " +
                "level 1, before the tier percent ([Balance.Gear] ArmorBasePercentByTier " +
                "with GearDamage = Mod); the cape keeps its own. " +
                $"RU: Броня капюшона, мантии и штанов набора «{set.Russian}» на 1-м уровне, " +
                "до процента тира ([Balance.Gear] ArmorBasePercentByTier при GearDamage = " +
                "Mod); у плаща своя.", true, order++, new AcceptableValueRange<float>(0f, 500f));
            // No range here; Numbers and the Mathf.Max calls in EnsureRecipes handle unparseable
            // or negative values.
            set.EitrEntry = ConfigCategories.BindConfig(config, section, "EitrByPiece", set.Eitr,
                "EN: Max eitr of each piece: hood, robe, leggings, cape, comma separated. " +
                "RU: Запас эйтра каждой части: капюшон, мантия, штаны, плащ, через запятую.", true, order++);
            set.RegenEntry = ConfigCategories.BindConfig(config, section, "EitrRegenByPiece", set.Regen,
                "EN: Percent more eitr regeneration of each piece: hood, robe, leggings, " +
                "cape, comma separated (the game adds them up). " +
                "RU: На сколько процентов быстрее восстанавливается эйтр от каждой части: " +
                "капюшон, мантия, штаны, плащ, через запятую (игра их складывает).", true, order++);
            set.SetEitrEntry = ConfigCategories.BindConfig(config, section, "SetEitr", set.SetEitr,
                "EN: Max eitr the whole set (all four pieces) adds. With SetEitr and " +
                "SetEitrRegen both 0 the set has no bonus and its pieces are not a set. " +
                "RU: Сколько запаса эйтра добавляет полный комплект (все четыре части). " +
                "Если SetEitr и SetEitrRegen оба 0, бонуса нет и части не считаются комплектом.",
                true, order++, new AcceptableValueRange<float>(0f, 500f));
            set.SetRegenEntry = ConfigCategories.BindConfig(config, section, "SetEitrRegen", set.SetRegen,
                "EN: Percent more eitr regeneration from the whole set. " +
                "RU: На сколько процентов быстрее восстанавливается эйтр от полного комплекта.",
                true, order++, new AcceptableValueRange<float>(0f, 500f));
            // One recipe entry per slot, keyed like "HoodRecipe".
            for (int i = 0; i < 4; i++)
            {
                set.RecipeEntries[i] = ConfigCategories.BindConfig(config, section, SlotKeys[i] + "Recipe",
                    set.Recipes[i],
                    $"EN: Materials of {set.PieceEnglish[i]} at the workbench (level {set.StationLevel}), " +
                    "Prefab:Amount pairs, comma separated. Each upgrade level costs half of it " +
                    "(trophies only at the craft); the Forge of Potential also asks for the tier's idol. " +
                    $"RU: Материалы «{set.PieceRussian[i]}» на верстаке (уровень {set.StationLevel}), " +
                    "парами Префаб:Количество через запятую. Каждый уровень улучшения стоит половину " +
                    "(трофеи — только при крафте); Кузница возможностей просит ещё идол тира.",
                    true, order++);
                set.RecipeEntries[i].SettingChanged += Changed;
            }
            // Every value entry also schedules a refresh.
            set.ArmorEntry.SettingChanged += Changed;
            set.EitrEntry.SettingChanged += Changed;
            set.RegenEntry.SettingChanged += Changed;
            set.SetEitrEntry.SettingChanged += Changed;
            set.SetRegenEntry.SettingChanged += Changed;
        }
    }

    /// <summary>Add the pieces and their names; needs ZNetScene (OnVanillaPrefabsAvailable) for the recipes.</summary>
    internal static void Register()
    {
        // Nothing can be cloned until Jotunn's PrefabManager exists.
        if (PrefabManager.Instance == null) return;
        // Items are cloned once; a repeat call only refreshes values and recipes.
        if (_registered)
        {
            EnsureRecipes();
            return;
        }
        try
        {
            // All donors are checked before any item is made; one missing donor means nothing is
            // added and _registered stays false.
            foreach (string donor in new[] { BodyDonors[0], BodyDonors[1], BodyDonors[2], "CapeTrollHide", "CapeWolf",
                                             "Upgrader1Armor" })
            {
                if (PrefabManager.Instance.GetPrefab(donor) == null)
                {
                    Shared.Log.LogWarning($"QUAVETO: mage robes are not added, {donor} is missing.");
                    return;
                }
            }
            // Adds the names for every token built in AddPiece and MakeEffect.
            Shared.AddTexts(Texts());
            int added = 0;
            foreach (RobeSet set in Sets)
            {
                // The effect exists before the pieces so AddPiece can give it the robe's icon.
                set.Effect = MakeEffect(set);
                for (int i = 0; i < 4; i++)
                    if (AddPiece(set, (Slot)i)) added++;
            }
            // A partial registration still counts, so the added pieces get their values and
            // recipes.
            _registered = added > 0;
            // Returns early while ObjectDB lacks item prefabs; WorldRecipePatch or a later call
            // then fills the values in.
            EnsureRecipes();
            Shared.Log.LogInfo($"QUAVETO: {added} mage robe pieces registered.");
        }
        catch (Exception exception)
        {
            // Whatever was added before the exception stays; on a first run _registered remains
            // false.
            Shared.Log.LogError("QUAVETO: mage robes failed. " + exception);
        }
    }

    private static bool AddPiece(RobeSet set, Slot slot)
    {
        // Index into SlotKeys and BodyDonors; BodyDonors is read only for slots 0 to 2, as the
        // cape takes CapeDonor.
        int index = (int)slot;
        // The cape keeps its own trim and seams, the set only tints it; body pieces copy the mage.
        string donor = slot == Slot.Cape ? set.CapeDonor : BodyDonors[index];
        var piece = new RobePiece
        {
            Set = set, Slot = slot, Donor = donor,
            Prefab = "QUAVETO_Mage" + SlotKeys[index] + set.Key,
            Token = "item_quaveto_mage_" + SlotKeys[index].ToLowerInvariant() + "_" + set.Key.ToLowerInvariant(),
        };
        // The item names point at the tokens from Texts; repair and crafting both use the
        // workbench.
        var config = new ItemConfig
        {
            Name = "$" + piece.Token,
            Description = "$" + piece.Token + "_desc",
            CraftingStation = CraftingStations.Workbench,
            RepairStation = CraftingStations.Workbench,
            MinStationLevel = set.StationLevel
        };
        // Gives the recipe a cost at creation; RewriteRecipe replaces all resources later.
        config.AddRequirement("TrollHide", 1, 0);
        var item = new CustomItem(piece.Prefab, donor, config);
        ItemDrop.ItemData.SharedData shared = item.ItemDrop?.m_itemData?.m_shared;
        // A clone without ItemDrop data counts as not added.
        if (shared == null) return false;
        shared.m_name = "$" + piece.Token;
        shared.m_description = "$" + piece.Token + "_desc";
        // Zero movement modifier: no speed penalty.
        shared.m_movementModifier = 0f;
        // Donors are permanent pieces with status effects of their own; a mage's hood has none.
        shared.m_equipStatusEffect = null;
        // Cleared here; EnsureRecipes writes the set data again when the set has a bonus.
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_setStatusEffect = null;
        // Capes take CapeColor, the other slots Color.
        Action<float[], int, int> tint = slot == Slot.Cape ? set.CapeColor : set.Color;
        StaffIcons.Apply(item.ItemDrop, tint, piece.Prefab);
        StaffIcons.RecolorModel(item.ItemPrefab, tint, piece.Prefab);
        BossGear.RecolorArmorMaterial(shared, tint, piece.Prefab);
        if (slot != Slot.Cape)
            BossGear.RecolorGlow(item.ItemPrefab, set.GlowHue, piece.Prefab);
        // On failure after the recolors the piece is not recorded in Pieces or ByShared.
        if (!ItemManager.Instance.AddItem(item))
        {
            Shared.Log.LogError("QUAVETO: failed to register " + piece.Prefab);
            return false;
        }
        piece.Shared = shared;
        piece.Item = item.ItemPrefab;
        set.Pieces[index] = piece;
        // Shared data is per item type, so every copy of this item in any inventory maps to this
        // piece.
        ByShared[shared] = piece;
        // The bonus row reads the robe's icon.
        if (slot == Slot.Robe && set.Effect != null && shared.m_icons is { Length: > 0 })
            set.Effect.m_icon = shared.m_icons[0];
        return true;
    }

    private static SE_Stats MakeEffect(RobeSet set)
    {
        // Multipliers of 1 leave health and stamina regen unchanged; only eitr regen is set later
        // from config.
        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = "SE_QUAVETO_Mage" + set.Key;
        effect.m_name = "$se_quaveto_mage_" + set.Key.ToLowerInvariant();
        effect.m_healthRegenMultiplier = 1f;
        effect.m_staminaRegenMultiplier = 1f;
        effect.m_eitrRegenMultiplier = 1f;
        // HaveStatusEffect in EitrPatch looks the effect up by this hash.
        set.EffectHash = effect.NameHash();
        return effect;
    }

    /// <summary>Eitr, armor, set bonus and the idol requirement into the pieces and their recipes.</summary>
    internal static void EnsureRecipes()
    {
        // Returns unless ObjectDB holds item prefabs (tested by "Wood") and at least one piece is
        // registered.
        if (ObjectDB.instance == null || !_registered || ObjectDB.instance.GetItemPrefab("Wood") == null) return;
        ItemDrop idol = null;
        foreach (RobeSet set in Sets)
        {
            // Always four values, one per slot.
            float[] eitr = Numbers(set.EitrEntry?.Value ?? set.Eitr, set.Eitr);
            float[] regen = Numbers(set.RegenEntry?.Value ?? set.Regen, set.Regen);
            bool hasSet = set.HasSet;
            if (set.Effect != null)
            {
                // SetRegen 40 gives a multiplier of 1.4.
                set.Effect.m_eitrRegenMultiplier = 1f + set.SetRegenValue / 100f;
                // Only a tooltip line; the set's eitr itself is added by EitrPatch.
                set.Effect.m_tooltip = set.SetEitrValue > 0f
                    ? Abilities.Format("$quaveto_worn_eitrmax", Num(set.SetEitrValue)) : "";
                // Puts the effect into ObjectDB's list once, so repeated calls don't add it twice.
                if (ObjectDB.instance.m_StatusEffects is { } statusEffects && !statusEffects.Contains(set.Effect))
                    statusEffects.Add(set.Effect);
            }
            // Tier 3 gives "Upgrader3Armor"; null when that prefab is absent, and then no idol is
            // added.
            ItemDrop upgrader = ObjectDB.instance.GetItemPrefab("Upgrader" + set.Tier + "Armor")?.GetComponent<ItemDrop>();
            idol ??= upgrader;
            foreach (RobePiece piece in set.Pieces)
            {
                if (piece?.Shared == null) continue;
                int index = (int)piece.Slot;
                ItemDrop.ItemData.SharedData shared = piece.Shared;
                // A missing slot value is 0 after Numbers; negatives become 0.
                piece.Eitr = Mathf.Max(0f, eitr[index]);
                // Percent to fraction: 15 gives 0.15.
                shared.m_eitrRegenModifier = Mathf.Max(0f, regen[index]) / 100f;
                // The cape keeps the donor's armor.
                if (piece.Slot != Slot.Cape) shared.m_armor = Mathf.Max(0f, set.ArmorEntry?.Value ?? set.Armor);
                shared.m_setName = hasSet ? set.SetName : "";
                // All four pieces must be worn for the set effect.
                shared.m_setSize = hasSet ? 4 : 0;
                shared.m_setStatusEffect = hasSet ? set.Effect : null;
                // Every call rebuilds the recipe from the current config.
                RewriteRecipe(piece, upgrader);
            }
        }
        ArmorLevels.Apply(); // Piece armor caches are rebuilt on piece changes; the new rows need their own rule.
    }

    private static void RewriteRecipe(RobePiece piece, ItemDrop idol)
    {
        // Looked up through the piece's item data; without a recipe nothing changes.
        Recipe recipe = piece.Item != null ? ObjectDB.instance.GetRecipe(piece.Item.GetComponent<ItemDrop>()?.m_itemData) : null;
        if (recipe == null) return;
        var requirements = new List<Piece.Requirement>();
        (string Item, int Amount)[] cost =
            Abilities.ParseCost(piece.Set.RecipeEntries[(int)piece.Slot]?.Value);
        // An empty or unparseable entry falls back to the set's default string.
        if (cost.Length == 0) cost = Abilities.ParseCost(piece.Set.Recipes[(int)piece.Slot]);
        foreach ((string name, int amount) in cost)
        {
            ItemDrop item = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
            // Unknown names are skipped with a warning; the rest of the recipe still applies.
            if (item == null)
            {
                Shared.Log.LogWarning($"QUAVETO: {piece.Prefab} recipe: unknown item {name}.");
                continue;
            }
            // A trophy pays only at the craft, not at the upgrades.
            bool trophy = item.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
            requirements.Add(new Piece.Requirement
            {
                m_resItem = item, m_amount = amount, m_amountPerLevel = trophy ? 0 : Mathf.Max(1, (amount + 1) / 2), m_recover = true
            });
        }
        // Counted before the idol, so a recipe with only the idol counts as empty and stays
        // disabled.
        bool hasCost = requirements.Count > 0;
        // The Forge of Potential also asks for the tier's idol (upgrader resource, not refunded).
        if (idol != null)
            requirements.Add(new Piece.Requirement
            {
                m_resItem = idol, m_amount = 1, m_amountPerLevel = 0, m_recover = false, m_upgraderResource = true
            });
        recipe.m_resources = requirements.ToArray();
        // Off when the switch is off or no material resolved.
        recipe.m_enabled = Enabled && hasCost;
        // Reapplied each time the recipe is rebuilt.
        recipe.m_minStationLevel = piece.Set.StationLevel;
    }

    /// <summary>
    /// Parses the value, else the fallback, else nothing; fewer than four numbers repeat the last,
    /// so "5, 8" gives 5, 8, 8, 8, nothing gives four zeros, and numbers past the fourth are
    /// ignored.
    /// </summary>
    private static float[] Numbers(string value, string fallback)
    {
        float[] parsed = AbilityClass.Parse(value) ?? AbilityClass.Parse(fallback) ?? Array.Empty<float>();
        var result = new float[4];
        for (int i = 0; i < 4; i++)
            result[i] = parsed.Length == 0 ? 0f : parsed[Mathf.Min(i, parsed.Length - 1)];
        return result;
    }

    /// <summary>
    /// At most one decimal in invariant culture: 40 gives "40", 12.34 gives "12.3".
    /// </summary>
    private static string Num(float value) =>
        value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Token, English, Russian; the bonus row falls back to the set's name.</summary>
    private static IEnumerable<(string, string, string)> Texts()
    {
        // Each token must match the one built in AddPiece or MakeEffect, or the game shows the raw
        // token.
        foreach (RobeSet set in Sets)
        {
            for (int i = 0; i < 4; i++)
            {
                string token = "item_quaveto_mage_" + SlotKeys[i].ToLowerInvariant() + "_" + set.Key.ToLowerInvariant();
                yield return (token, set.PieceEnglish[i], set.PieceRussian[i]);
                yield return (token + "_desc", set.DescEnglish, set.DescRussian);
            }
            // Mountains and Plains have no bonus name and use the set's name.
            if (set.BonusEnglish != null)
                yield return ("se_quaveto_mage_" + set.Key.ToLowerInvariant(), set.BonusEnglish, set.BonusRussian);
            else
                yield return ("se_quaveto_mage_" + set.Key.ToLowerInvariant(), set.English, set.Russian);
        }
    }

    /// <summary>
    /// The recolor callbacks ignore width and height and pass fixed parameters to IconRecolor.
    /// </summary>
    private static void ApprenticeColor(float[] px, int width, int height) =>
        IconRecolor.Shift(px, 0f, 0.07f, 0.78f, 1.00f, 0.72f, 0.15f);

    private static void BogColor(float[] px, int width, int height)
    {
        IconRecolor.Shift(px, 0f, 0.07f, 0.83f, 0.90f, 0.55f, 0.15f);
        IconRecolor.TintNeutrals(px, 0.3f, 0.42f, 0.24f, 0.6f, 0.3f);
    }

    private static void FrostColor(float[] px, int width, int height) =>
        IconRecolor.Shift(px, 0f, 0.07f, 0.70f, 1.00f, 0.80f, 0.15f);

    private static void GodiColor(float[] px, int width, int height)
    {
        IconRecolor.Shift(px, 0f, 0.07f, 0.78f, 1.10f, 0.85f, 0.15f);
        IconRecolor.Shift(px, 0.10f, 0.05f, 0.12f, 1.30f, 1.20f, 0.15f);
    }

    private static void ApprenticeCapeColor(float[] px, int width, int height)
    {
        IconRecolor.Shift(px, 0.56f, 0.08f, 0.78f, 1.00f, 0.85f, 0.10f);
    }

    private static void BogCapeColor(float[] px, int width, int height) =>
        IconRecolor.Shift(px, 0.56f, 0.08f, 0.86f, 1.00f, 0.60f, 0.10f);

    /// <summary>
    /// The cape callbacks run their IconRecolor steps in the order written, each on the buffer left
    /// by the step before.
    /// </summary>
    private static void FrostCapeColor(float[] px, int width, int height)
    {
        IconRecolor.TintNeutrals(px, 0.45f, 0.40f, 0.9f, 0.85f, 0.35f);
        IconRecolor.Shift(px, 0.58f, 0.08f, 0.70f, 1.40f, 1.00f, 0.05f);
    }

    private static void GodiCapeColor(float[] px, int width, int height)
    {
        IconRecolor.TintNeutrals(px, 0.62f, 0.40f, 0.85f, 0.85f, 0.35f);
        IconRecolor.Shift(px, 0.58f, 0.08f, 0.78f, 1.50f, 0.95f, 0.05f);
        IconRecolor.Colorize(px, 0.62f, 0.48f, 0.62f, 0.10f);
    }

    /// <summary>
    /// Filled by AddPiece; empty means no piece was registered, and both patches then return at
    /// once.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, RobePiece> ByShared = new();

    /// <summary>The robes' eitr counts when the wearer's eitr is worked out; nothing worn, nothing to add.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    private static class EitrPatch
    {
        /// <summary>
        /// Adds to the eitr total that GetTotalFoodValue returns: each equipped robe piece adds its
        /// Eitr, so a Frost hood and robe give 13 + 15 = 28, and a full Black Forest set with its
        /// effect gives 2 + 3 + 3 + 2 + 40 = 50.
        /// </summary>
        private static void Postfix(Player __instance, ref float eitr)
        {
            // No pieces or no player: the total stays as the game computed it.
            if (ByShared.Count == 0 || __instance == null) return;
            Inventory inventory = __instance.GetInventory();
            if (inventory == null) return;
            float added = 0f;

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item != null && item.m_equipped && item.m_shared != null
                    && ByShared.TryGetValue(item.m_shared, out RobePiece piece))
                    added += piece.Eitr;
            // The full set's bonus counts while its set effect is active.
            SEMan statusEffects = __instance.GetSEMan();
            // EffectHash 0 means MakeEffect never ran for that set, so its bonus is skipped.
            foreach (RobeSet set in Sets)
                if (set.EffectHash != 0 && set.SetEitrValue > 0f && statusEffects != null
                    && statusEffects.HaveStatusEffect(set.EffectHash))
                    added += set.SetEitrValue;
            // Added once after both loops, so a player with no robes gets 0.
            eitr += added;
        }
    }

    /// <summary>An "Eitr pool" line on the robes, so the bonus reads in the hover.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    private static class TooltipPatch
    {
        /// <summary>
        /// Appends the line on any tooltip of a piece type with positive Eitr, worn or not, and at
        /// every quality.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (item?.m_shared == null || ByShared.Count == 0 || !ByShared.TryGetValue(item.m_shared, out RobePiece piece)
                || piece.Eitr <= 0f)
                return;
            __result += "\n<color=orange>" + Abilities.Format("$quaveto_worn_eitrmax", Num(piece.Eitr)) + "</color>";
        }
    }

    /// <summary>Rewrite the recipes once the scene's prefabs are loaded, after the other postfixes.</summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    [HarmonyPriority(Priority.Last)]
    private static class WorldRecipePatch
    {
        /// <summary>
        /// Priority.Last runs this after the other Awake postfixes, once the scene's prefabs are
        /// there.
        /// </summary>
        private static void Postfix() => EnsureRecipes();
    }
}

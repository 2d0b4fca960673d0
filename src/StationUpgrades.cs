/*
 * Raises the maximum quality of gear while the inventory's crafting list, recipe panel or crafting
 * call runs at a non-upgrader station, then puts the real maxima back. Harmony prefixes call Lift,
 * which builds an index of gear from the ObjectDB recipes and records each original maximum in
 * RealMax. Finalizers call Drop, and _depth counts nested lifts so only the outermost one
 * restores. CraftAmount, Discount and MaxOf read that shared state and act only while _depth is
 * positive. The station-level patches lower the required station level independently of lifting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace QUAVETO
{
    // Ordinary stations upgrade gear past its normal maximum, for materials only.
    internal static class StationUpgrades
    {
        /// <summary>
        /// The raised maximum when PastMaxLevel is 0, and the top of that setting's range.
        /// </summary>
        private const int Lifted = 10000;

        private static ConfigEntry<bool> _enabled;

        /// <summary>
        /// Counts as enabled before Bind has run.
        /// </summary>
        internal static bool Enabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// Each lifted shared data mapped to its maximum before lifting; LiftOne fills it, and Drop
        /// restores from it and empties it.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> RealMax =
            new Dictionary<ItemDrop.ItemData.SharedData, int>();

        /// <summary>
        /// Shared data of gear recipe items, in first-seen order; GearSet holds the same entries
        /// for fast lookup.
        /// </summary>
        private static readonly List<ItemDrop.ItemData.SharedData> Gear =
            new List<ItemDrop.ItemData.SharedData>();
        private static readonly HashSet<ItemDrop.ItemData.SharedData> GearSet =
            new HashSet<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Names of the gear items, used to find other shared data instances that carry the same
        /// item name.
        /// </summary>
        private static readonly HashSet<string> GearNames =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Shared data from item prefabs that carry a gear name but are not the recipe's own
        /// instance; these are lifted alongside the gear.
        /// </summary>
        private static readonly List<ItemDrop.ItemData.SharedData> GearCopies =
            new List<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Each non-idol requirement of a gear recipe mapped to that item's normal maximum quality.
        /// A requirement missing here gets neither past-max pricing nor a discount.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int> RequirementMax =
            new Dictionary<Piece.Requirement, int>();
        /// <summary>
        /// The ObjectDB and recipe count the index was built from; Build runs again when either
        /// changes, or after Invalidate clears _builtFor.
        /// </summary>
        private static ObjectDB _builtFor;
        private static int _builtCount = -1;
        /// <summary>
        /// How many successful Lift calls are still open; positive means the maxima are currently
        /// raised.
        /// </summary>
        private static int _depth;
        private static ConfigEntry<int> _stationLevel;
        private static ConfigEntry<float> _discountPercent;
        private static ConfigEntry<int> _discountFrom;
        private static ConfigEntry<int> _discountAbove;
        private static ConfigEntry<float> _discountMax;
        private static ConfigEntry<float> _basePercent;
        private static ConfigEntry<float> _stepPercent;
        private static ConfigEntry<int> _costPercent;
        private static ConfigEntry<int> _cap;

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "CraftingStations", "EndlessUpgrades", true,
                "EN: When true, the ordinary stations (workbench, forge, black forge, galdr table ...) "
                + "upgrade weapons, armor, capes and shields past their normal maximum, for materials only "
                + "and always successfully, with the station level of the maximum: each level costs the last "
                + "normal upgrade (PastMaxBasePercent) plus the first craft's materials for every level past "
                + "the maximum (PastMaxStepPercent). The iron sword: level 4 takes 40 iron, 5 takes 50, 6 "
                + "takes 60, 7 takes 70, and the wood and leather scraps grow the same way (PastMaxCostPercent "
                + "scales it all). Materials an upgrade "
                + "never takes (a mold, the item a variant is made from) are not asked. Idols are spent only at "
                + "the Forge of Potential, which stays the refinement with chances. Gear here is what the Forge "
                + "refines; amulets keep their maximum. False = the game's maximum at the stations. The server "
                + "value wins. "
                + "RU: Если true, обычные станции (верстак, кузница, чёрная кузница, стол гальдров...) "
                + "улучшают оружие, броню, плащи и щиты выше обычного максимума, только за материалы и всегда "
                + "успешно, при уровне станции, как для максимума: каждый уровень стоит последнее обычное "
                + "улучшение (PastMaxBasePercent) плюс материалы первого крафта за каждый уровень выше "
                + "максимума (PastMaxStepPercent). Железный меч: 4-й уровень — 40 железа, 5-й — 50, 6-й — 60, "
                + "7-й — 70; дерево и обрывки кожи растут так же (PastMaxCostPercent меняет всё вместе). "
                + "Материалы, которые улучшение никогда не берёт (форма, вещь, из которой сделан вариант), не "
                + "просятся. Идолы тратятся только в Кузнице возможностей — там улучшение с шансами. Снаряжение "
                + "здесь — то, что улучшает Кузница; у амулетов предел остаётся. False — максимум станций как "
                + "в игре. Решает сервер.",
                true, 20, null, null, null);

            _basePercent = ConfigCategories.BindConfig(config, "CraftingStations", "PastMaxBasePercent",
                100f,
                "EN: With EndlessUpgrades: every level past the maximum starts from this percent of the "
                + "materials of the last normal upgrade (the iron sword's level 4: 40 iron, 4 wood, 8 leather "
                + "scraps). 0 = only the steps below. RU: При EndlessUpgrades: каждый уровень выше максимума "
                + "начинается с этого процента материалов последнего обычного улучшения (4-й уровень железного "
                + "меча: 40 железа, 4 дерева, 8 обрывков кожи). 0 — только шаги ниже.",
                true, 21, new AcceptableValueRange<float>(0f, 1000f), null, null);
            _stepPercent = ConfigCategories.BindConfig(config, "CraftingStations", "PastMaxStepPercent", 50f,
                "EN: With EndlessUpgrades: this percent of the first craft's materials is added for every "
                + "level past the maximum (50: the iron sword's level 5 = 40 + 10 iron, level 6 = 40 + 2 x 10). "
                + "RU: При EndlessUpgrades: столько процентов материалов первого крафта прибавляется за каждый "
                + "уровень выше максимума (50: 5-й уровень железного меча = 40 + 10 железа, 6-й = 40 + 2 x 10).",
                true, 22, new AcceptableValueRange<float>(0f, 1000f), null, null);
            Shared.Retune(_stepPercent, 100f);
            _costPercent = ConfigCategories.BindConfig(config, "CraftingStations", "PastMaxCostPercent",
                100,
                "EN: With EndlessUpgrades: the price of every level past the maximum in percent of the formula "
                + "above (PastMaxBasePercent + PastMaxStepPercent): 100 = as it is, 50 = half, 200 = double. "
                + "Always rounded to whole items, never under 1 of a material the level "
                + "asks (33 works too). "
                + "RU: При EndlessUpgrades: цена каждого уровня выше максимума в процентах от формулы выше "
                + "(PastMaxBasePercent + PastMaxStepPercent): 100 — как есть, 50 — вдвое дешевле, 200 — вдвое "
                + "дороже. Всегда округляется до целых штук, не меньше 1 каждого материала уровня (33 тоже "
                + "можно).",
                true, 22, new AcceptableValueRange<int>(1, 1000), null, null);
            _cap = ConfigCategories.BindConfig(config, "CraftingStations", "PastMaxLevel", 0,
                "EN: With EndlessUpgrades: the highest level the ordinary stations upgrade to; 0 = up to "
                + "10000. The Forge of Potential has its "
                + "own rules. RU: При EndlessUpgrades: наибольший уровень, до которого улучшают обычные "
                + "станции; 0 — до 10000. У Кузницы возможностей свои правила.",
                true, 23, new AcceptableValueRange<int>(0, Lifted), null, null);
            _stationLevel = ConfigCategories.BindConfig(config, "CraftingStations", "UpgradeStationLevel", 4,
                "EN: With EndlessUpgrades: every upgrade of weapons, tools, armor, capes and shields at the "
                + "ordinary stations needs at most this station level (the game asks the recipe's level plus "
                + "one a level: "
                + "the troll leather armor and the iron pickaxe 5 for their maximum, the gear with a maximum "
                + "of 100 ever more). 4 = a level-4 workbench or forge upgrades them to the maximum and on "
                + "without end. Never less than the recipe's own station level. 0 = the game's levels (past "
                + "the maximum, the maximum's). RU: При EndlessUpgrades: любое улучшение оружия, инструментов, "
                + "брони, плащей и щитов на обычных станциях требует станцию не выше этого уровня (игра просит "
                + "уровень рецепта плюс один за уровень: броне из кожи тролля и железной кирке 5-й для "
                + "максимума, вещам с максимумом 100 всё больше). 4 — верстак или кузница 4-го уровня "
                + "улучшают их до максимума и дальше без конца. Не ниже уровня станции самого рецепта. 0 — "
                + "уровни как в игре (выше максимума — как для максимума).",
                true, 24, new AcceptableValueRange<int>(0, 100), null, null);
            _discountPercent = ConfigCategories.BindConfig(config, "CraftingStations", "UpgradeDiscountPercent",
                5f,
                "EN: With EndlessUpgrades: every station level past UpgradeDiscountFromStationLevel takes "
                + "this percent off the materials of an upgrade at the ordinary stations (not the "
                + "craft, not idols; only to the levels above UpgradeDiscountAboveItemLevel). The "
                + "vanilla forge with all 6 extensions is level 7: 3 levels "
                + "past 4 = 15% off. Rounded, never under 1 of a material. 0 = no discount. "
                + "RU: При EndlessUpgrades: каждый уровень станции сверх UpgradeDiscountFromStationLevel "
                + "снимает столько процентов с материалов улучшения на обычных станциях (не крафта, не "
                + "идолов; только до уровней выше UpgradeDiscountAboveItemLevel). Ванильная кузница "
                + "со всеми 6 пристройками — 7-го уровня: 3 уровня сверх 4-го = скидка 15%. С округлением, "
                + "не меньше 1 каждого материала. 0 — без скидки.",
                true, 25, new AcceptableValueRange<float>(0f, 100f), null, null);
            _discountFrom = ConfigCategories.BindConfig(config, "CraftingStations", "UpgradeDiscountFromStationLevel",
                4,
                "EN: With EndlessUpgrades: the station level the discount counts from; each level above it "
                + "gives UpgradeDiscountPercent. "
                + "RU: При EndlessUpgrades: уровень станции, от которого считается скидка; каждый уровень "
                + "выше даёт UpgradeDiscountPercent.",
                true, 26, new AcceptableValueRange<int>(0, 100), null, null);
            _discountAbove = ConfigCategories.BindConfig(config, "CraftingStations", "UpgradeDiscountAboveItemLevel",
                4,
                "EN: With EndlessUpgrades: the discount is only for upgrades to the levels above this one "
                + "(4 = from level 5 on). "
                + "RU: При EndlessUpgrades: скидка только на улучшение до уровней выше этого (4 — с 5-го "
                + "уровня).",
                true, 27, new AcceptableValueRange<int>(1, 100000), null, null);
            _discountMax = ConfigCategories.BindConfig(config, "CraftingStations", "UpgradeDiscountMaxPercent",
                50f,
                "EN: With EndlessUpgrades: the station discount is never more than this. "
                + "RU: При EndlessUpgrades: скидка станции не больше этого.",
                true, 28, new AcceptableValueRange<float>(0f, 100f), null, null);
        }


        // The station's discount right now, in percent; 0 on the forge (its own discount) or when off.
        internal static float DiscountPercent(CraftingStation station)
        {
            if (!Enabled || station == null || station.m_upgrader)
            {
                return 0f;
            }

            // Levels above the starting level, each worth the percent. For example, a level-7
            // station counted from 4 gives 3 levels, which at 5% is 15%, clamped to the maximum
            // setting (50 by default).
            int above = station.GetLevel(true) - Mathf.Max(0, _discountFrom?.Value ?? 4);
            float percent = Mathf.Max(0f, _discountPercent?.Value ?? 5f);

            return above > 0 && percent > 0f
                ? Mathf.Min(Mathf.Clamp(_discountMax?.Value ?? 50f, 0f, 100f), above * percent)
                : 0f;
        }

        private static bool Discounted(int quality)
        {
            // The target quality must be above both 1 and UpgradeDiscountAboveItemLevel; with the
            // default of 4, only upgrades to quality 5 or more are discounted.
            return quality > 1 && quality > Mathf.Max(1, _discountAbove?.Value ?? 4);
        }

        // The station takes its percent off the materials of an upgrade; idols are excluded.
        internal static void Discount(Piece.Requirement requirement, int quality, ref int amount)
        {
            // Applies only inside a lift, for a positive amount, a non-idol requirement, a
            // discounted target quality, and a requirement that belongs to a gear recipe.
            if (_depth <= 0 || amount <= 0 || requirement == null || requirement.m_upgraderResource
                || !Discounted(quality) || !RequirementMax.ContainsKey(requirement))
            {
                return;
            }

            float percent = DiscountPercent(Player.m_localPlayer != null
                ? Player.m_localPlayer.GetCurrentCraftingStation() : null);
            if (percent > 0f)
            {
                // Rounds to whole items and never drops below 1. For example, 40 at 15% off
                // becomes 34.
                amount = Mathf.Max(1, Mathf.RoundToInt(amount * (1f - percent / 100f)));
            }
        }

        /// <summary>
        /// The per-level amount the reference formula charges for reaching quality q. With 10 per
        /// level, q 2 gives 10, q 3 gives 20, q 4 gives 40 and q 5 gives 45, because levels from 4
        /// on add half a step each; q 1 or below is the first craft's amount.
        /// </summary>
        private static int GameAmount(Piece.Requirement requirement, int q)
        {
            return q <= 1 ? requirement.m_amount
                : (int)Math.Floor(((q >= 4 ? 4f + (q - 4) / 2f : q - 1f) * requirement.m_amountPerLevel));
        }

        internal static int PastMaxAmount(Piece.Requirement requirement, int max, int q)
        {
            // A material with no per-level amount is priced 0 past the maximum, so it is not
            // asked.
            if (requirement == null || requirement.m_amountPerLevel <= 0)
            {
                return 0;
            }
            float baseAmount = GameAmount(requirement, max)
                               * Mathf.Max(0f, _basePercent?.Value ?? 100f) / 100f;
            float step = requirement.m_amount * Mathf.Max(0f, _stepPercent?.Value ?? 50f) / 100f;

            // The last normal upgrade's materials, plus a step for every level past the maximum.
            double amount = (baseAmount + (double)step * (q - max)) * Mathf.Clamp(_costPercent?.Value ?? 100, 1, 1000) / 100.0;
            // Midpoints round away from zero, and a positive price is kept between 1 and
            // 1,000,000.
            return amount <= 0
                ? 0
                : (int)Math.Min(1000000, Math.Max(1, Math.Round(amount, MidpointRounding.AwayFromZero)));
        }

        // The real maximum while the cap is lifted.
        internal static int MaxOf(ItemDrop.ItemData.SharedData shared)
        {
            // While lifted, this returns the maximum recorded before lifting instead of the raised
            // value; a null shared data counts as 1.
            return shared == null ? 1
                : _depth > 0 && RealMax.TryGetValue(shared, out int real) ? real : shared.m_maxQuality;
        }

        // The materials asked for reaching quality q: the game's list while at or below the shared
        // maximum, the past-maximum price above it.
        internal static bool CraftAmount(Piece.Requirement requirement, int quality, ref int amount)
        {
            // Returns false to leave the caller's amount as it is. It replaces the amount only
            // inside a lift, for a non-idol requirement whose target quality is above the recorded
            // maximum.
            if (_depth <= 0 || requirement == null || requirement.m_upgraderResource)
            {
                return false;
            }

            if (!RequirementMax.TryGetValue(requirement, out int max) || quality <= max)
            {
                return false;
            }

            amount = PastMaxAmount(requirement, max, quality);
            return true;
        }

        internal static void Invalidate()
        {
            _builtFor = null;
        }

        private static void Build()
        {
            ObjectDB db = ObjectDB.instance;
            // Reuses the index while the same ObjectDB still has the same number of recipes.
            if (db == null || (db == _builtFor && db.m_recipes.Count == _builtCount))
            {
                return;
            }

            _builtFor = db;
            _builtCount = db.m_recipes.Count;
            Gear.Clear();
            GearSet.Clear();
            GearNames.Clear();
            GearCopies.Clear();
            RequirementMax.Clear();
            HashSet<ItemDrop.ItemData.SharedData> seen = new HashSet<ItemDrop.ItemData.SharedData>();
            foreach (Recipe recipe in db.m_recipes)
            {
                ItemDrop.ItemData.SharedData shared = recipe != null && recipe.m_item != null
                    ? recipe.m_item.m_itemData?.m_shared : null;
                // Skips recipes without an item, a station or resources, and items that cannot be
                // upgraded (maximum 1).
                if (shared == null || shared.m_maxQuality <= 1 || recipe.m_craftingStation == null
                    || recipe.m_resources == null)
                {
                    continue;
                }

                // A recipe counts as gear if it has an idol requirement or its item is one of the
                // weapon, tool, armor or shield types.
                if (!HasIdol(recipe) && !IsGearType(shared.m_itemType))
                {
                    continue;
                }

                // Several recipes can make the same item; its shared data is listed once.
                if (seen.Add(shared))
                {
                    Gear.Add(shared);
                }

                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    if (requirement != null && !requirement.m_upgraderResource)
                    {
                        // Records the item's normal maximum, read before any lift, because Build
                        // runs before LiftOne raises it.
                        RequirementMax[requirement] = shared.m_maxQuality;
                    }
                }
            }

            GearSet.UnionWith(Gear);
            foreach (ItemDrop.ItemData.SharedData shared in Gear)
            {
                GearNames.Add(shared.m_name);
            }

            // Other prefabs sharing a gear item's name have their own shared data, which must be
            // raised as well.
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop.ItemData.SharedData copy = prefab != null
                    ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (copy != null && !GearSet.Contains(copy) && GearNames.Contains(copy.m_name))
                {
                    GearCopies.Add(copy);
                }
            }
        }

        private static bool IsGearType(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                   || type == ItemDrop.ItemData.ItemType.Bow
                   || type == ItemDrop.ItemData.ItemType.Shield
                   || type == ItemDrop.ItemData.ItemType.Helmet
                   || type == ItemDrop.ItemData.ItemType.Chest
                   || type == ItemDrop.ItemData.ItemType.Legs
                   || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                   || type == ItemDrop.ItemData.ItemType.Shoulder
                   || type == ItemDrop.ItemData.ItemType.Tool
                   || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        private static bool HasIdol(Recipe recipe)
        {
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement != null && requirement.m_upgraderResource && requirement.m_resItem != null)
                {
                    return true;
                }
            }
            return false;
        }

        // Lifts the cap on every gear item, its variant copies and the matching inventory items
        // while an ordinary station is showing; Drop restores the real maximum.
        private static bool Lift()
        {
            // The player's current station decides whether to lift at all.
            CraftingStation station = Player.m_localPlayer != null
                ? Player.m_localPlayer.GetCurrentCraftingStation() : null;

            // No player station, or the upgrader forge (which keeps its own rules), means no lift;
            // the false result keeps Drop from decrementing.
            if (!Enabled || station == null || station.m_upgrader)
            {
                return false;
            }

            // Nested calls only count; the outermost call builds the index and raises the maxima
            // once.
            if (_depth++ > 0)
            {
                return true;
            }

            Build();
            RealMax.Clear();
            foreach (ItemDrop.ItemData.SharedData shared in Gear)
            {
                LiftOne(shared);
            }

            foreach (ItemDrop.ItemData.SharedData shared in GearCopies)
            {
                LiftOne(shared);
            }

            Player player = Player.m_localPlayer;
            // Items already in the inventory may carry their own shared data instances, so they
            // are lifted by name too. The player is non-null here because the station came from
            // it.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if ((item?.m_shared) != null && GearNames.Contains(item.m_shared.m_name))
                {
                    LiftOne(item.m_shared);
                }
            }

            return true;
        }

        private static void LiftOne(ItemDrop.ItemData.SharedData shared)
        {
            // Keeps the first recorded value, so an instance reached through several lists is
            // never stored with its already raised maximum.
            if (RealMax.ContainsKey(shared))
            {
                return;
            }

            int configured = Mathf.Max(0, _cap?.Value ?? 0);
            RealMax[shared] = shared.m_maxQuality;
            // A configured cap never lowers a larger real maximum; with no cap the maximum becomes
            // 10000.
            shared.m_maxQuality = configured > 0 ? Mathf.Max(shared.m_maxQuality, configured) : Lifted;
        }

        private static void Drop(bool lifted)
        {
            // Ignores calls whose Lift failed; only the call that brings _depth back to 0
            // restores.
            if (!lifted || _depth <= 0 || --_depth > 0)
            {
                return;
            }

            foreach (var entry in RealMax)
            {
                entry.Key.m_maxQuality = entry.Value;
            }
            RealMax.Clear();
        }

        // The station level a gear upgrade needs: the recipe's level plus one a level up to the
        // maximum, at most UpgradeStationLevel; -1 leaves the game's answer.
        private static int StationLevel(Recipe recipe, int quality)
        {
            ItemDrop.ItemData.SharedData shared = recipe != null && recipe.m_item != null
                ? recipe.m_item.m_itemData?.m_shared : null;
            if (!Enabled || shared == null || quality <= 1)
            {
                return -1;
            }

            // Outside a lift the index may be stale, so it is rebuilt here; MaxOf then returns the
            // unraised m_maxQuality.
            if (_depth == 0)
            {
                Build();
            }

            int max = MaxOf(shared);
            if (max <= 1 || !GearSet.Contains(shared))
            {
                return -1;
            }

            int minimum = Mathf.Max(1, recipe.m_minStationLevel);
            // Example: a recipe station level of 2, a maximum of 4 and quality 6 give 2 + 3 = 5,
            // since levels past the maximum need the maximum's level.
            int gameLevel = minimum + (Mathf.Min(quality, max) - 1);
            int configured = _stationLevel?.Value ?? 4;

            // With the default setting of 4 that example needs 4; the result is never below the
            // recipe's own station level, and a setting of 0 keeps the computed level.
            return configured <= 0 ? gameLevel : Mathf.Min(gameLevel, Mathf.Max(configured, minimum));
        }

        /// <summary>
        /// Private members read by reflection; if a lookup finds nothing, the nulls make the
        /// discount label's postfix return early.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SelectedField =
            AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        // The gear list's card pairs and their Recipe/ItemData shapes, read as properties.
        private static readonly Type PairType = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
        private static readonly System.Reflection.PropertyInfo PairRecipe =
            PairType == null ? null : AccessTools.Property(PairType, "Recipe");
        private static readonly System.Reflection.PropertyInfo PairItem =
            PairType == null ? null : AccessTools.Property(PairType, "ItemData");

        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
        private static class ListPatch
        {
            /// <summary>
            /// Priority 200 is below Harmony's default 400, so this prefix runs after
            /// default-priority prefixes. The result passes through __state so the finalizer drops
            /// only what was lifted.
            /// </summary>
            [HarmonyPriority(200)]
            private static void Prefix(out bool __state)
            {
                __state = Lift();
            }

            /// <summary>
            /// A finalizer runs even when the patched method throws, so the raised maxima are
            /// always restored.
            /// </summary>
            private static void Finalizer(bool __state)
            {
                Drop(__state);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static class PanelPatch
        {
            [HarmonyPriority(200)]
            private static void Prefix(out bool __state)
            {
                __state = Lift();
            }

            // Names the station discount beside the craft type of a discounted upgrade.
            [HarmonyPriority(200)]
            private static void Postfix(InventoryGui __instance, TMP_Text ___m_itemCraftType, bool __state)
            {
                if (!__state || ___m_itemCraftType == null || !___m_itemCraftType.gameObject.activeSelf)
                {
                    return;
                }

                object pair = SelectedField?.GetValue(__instance);
                Recipe recipe = pair != null ? PairRecipe?.GetValue(pair) as Recipe : null;
                ItemDrop.ItemData item = pair != null ? PairItem?.GetValue(pair) as ItemDrop.ItemData : null;
                ItemDrop.ItemData.SharedData shared = recipe != null && recipe.m_item != null
                    ? recipe.m_item.m_itemData?.m_shared : null;
                int cap = ForgeLimits.Cap(recipe);

                // The upgrade targets quality item.m_quality + 1; no label is shown for non-gear
                // recipes, for undiscounted targets, or when a positive ForgeLimits.Cap has
                // already been reached.
                if (item == null || shared == null || !GearSet.Contains(shared)
                    || !Discounted(item.m_quality + 1) || (cap > 0 && item.m_quality >= cap))
                {
                    return;
                }

                float percent = DiscountPercent(Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetCurrentCraftingStation() : null);
                if (percent > 0f)
                {
                    string label = Shared.IsRussian() ? "скидка станции " : "station discount ";
                    // For example, 15 is appended as a green "(station discount -15%)", formatted
                    // with at most one decimal in invariant culture.
                    ___m_itemCraftType.text += " <color=#8fdc6a>(" + label + "-"
                        + percent.ToString("0.#", CultureInfo.InvariantCulture) + "%)</color>";
                }
            }

            /// <summary>
            /// Restores the maxima even if UpdateRecipe or the postfix throws.
            /// </summary>
            private static void Finalizer(bool __state)
            {
                Drop(__state);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class CraftPatch
        {
            [HarmonyPriority(200)]
            private static void Prefix(out bool __state)
            {
                // The lift also wraps the craft itself, so the past-max price and the raised
                // maximum apply when materials are actually taken.
                __state = Lift();
            }

            private static void Finalizer(bool __state)
            {
                Drop(__state);
            }
        }

        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        private static class StationLevelPatch
        {
            private static void Postfix(Recipe __instance, int quality, ref int __result)
            {
                int level = StationLevel(__instance, quality);
                // A positive level replaces the game's requirement; -1 means a recipe that is not
                // gear, or the feature is off.
                if (level > 0)
                {
                    __result = level;
                }
            }
        }

        // A player at the recipe's station of at least the needed level passes the check.
        [HarmonyPatch(typeof(Player), "RequiredCraftingStation")]
        private static class StationCheckPatch
        {
            private static void Postfix(Player __instance, Recipe recipe, int qualityLevel, bool checkLevel,
                ref bool __result)
            {
                // Only a failed check that included the station level is reconsidered.
                if (__result || !checkLevel)
                {
                    return;
                }

                int level = StationLevel(recipe, qualityLevel);
                CraftingStation current = level > 0 ? __instance.GetCurrentCraftingStation() : null;
                CraftingStation required = current != null ? recipe.GetRequiredStation(qualityLevel) : null;
                // Passes when the current non-upgrader station has the same name as the one the
                // recipe requires and its level meets the lowered requirement.
                if (required != null && !current.m_upgrader && required.m_name == current.m_name
                    && current.GetLevel(true) >= level)
                {
                    __result = true;
                }
            }
        }
    }
}

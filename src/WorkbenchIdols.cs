/*
 * Adds a second refinement entry for Meadows gear to the workbench's upgrade tab that costs a
 * wooden idol, and rolls the outcome of each such refinement. The UpdateRecipeList postfix builds
 * the extra rows and records their GameObjects in IdolEntries. SetRecipe and
 * GetSelectedRecipeIndex track which kind of row is picked, and OnCraftPressed freezes that choice
 * for the craft. While UpdateRecipe runs for an idol row, the recipe's own idol requirement is
 * swapped for the wooden idol and the workbench is flagged as an upgrader, and finalizers undo
 * both. DoCrafting's prefix and postfix then turn the game's one-level raise into an upgrade, no
 * change or a downgrade.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVETO
{
    /// <summary>
    /// The wooden battle idol refines Meadows weapons, the wooden protection idol
    /// Meadows armour and shields, at the workbench as well: the idol entry sits
    /// beside the vanilla one and the crafting asks the idol instead of the
    /// recipe's own idol. Nothing vanilla changes when refinement fails to set up;
    /// the chances are shown in the tab's description.
    /// </summary>
    internal static class WorkbenchIdols
    {
        /// <summary>
        /// True only between RefinePatch's prefix and finalizer, that is, while UpdateRecipe runs
        /// with the idol requirement swapped in and the station's upgrader flag raised.
        /// ListGuardPatch reads it to know that the flag was raised here and not by the station
        /// itself.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// A null entry means Bind has not run yet, and it counts as enabled.
        /// </summary>
        internal static bool Enabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// Percent setting as a 0..1 share. The default is 50, or 0.5, when unbound.
        /// </summary>
        internal static float UpgradeShare => Mathf.Clamp01((_upgrade?.Value ?? 50) / 100f);

        /// <summary>
        /// Capped at 1 - UpgradeShare so the two shares never add up to more than 1. Example:
        /// upgrade 80 and downgrade 30 give 0.8 and 0.2, which leaves no share for the no-change
        /// outcome.
        /// </summary>
        internal static float DowngradeShare => Mathf.Clamp(
            (_downgrade?.Value ?? 10) / 100f, 0f, 1f - UpgradeShare);

        /// <summary>
        /// Must run before the text keys are used, since it also registers the localized strings
        /// through Shared.AddTexts.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig<bool>(config, "WorkbenchIdols", "Enabled", true,
                "EN: When true, the workbench refines Meadows weapons with the wooden battle idol" +
                " and Meadows armor and shields with the wooden protection idol, at any level (past" +
                " the maximum too) and whatever the workbench's level, with the chances below. While" +
                " you carry the idol, each such item has a second entry marked (idol) in the upgrade" +
                " tab. Meadows gear: what the Forge of Potential refines with a wooden idol, plus" +
                " weapons and armor made only from Meadows materials (the flint axe); tools are not" +
                " refined. Other idols are used only at the Forge of Potential. When false, the" +
                " workbench works as in vanilla." +
                " RU: Если true, верстак улучшает оружие Лугов деревянным идолом сражения, а броню и" +
                " щиты Лугов — деревянным идолом защиты, на любом уровне (и выше максимума) и при" +
                " любом уровне верстака, с шансами ниже. Пока идол у вас в инвентаре, у каждой такой" +
                " вещи во вкладке улучшения есть вторая запись с пометкой (идол). Снаряжение Лугов —" +
                " то, что Кузница возможностей улучшает деревянным идолом, и оружие и броня только из" +
                " материалов Лугов (кремнёвый топор); инструменты не улучшаются. Остальные идолы" +
                " используются только в Кузнице возможностей. Если false, верстак работает как в ванили.",
                true, 1);
            // Limited to 0..100 by the acceptable range. UpgradeShare divides the value by 100.
            _upgrade = ConfigCategories.BindConfig<int>(config, "WorkbenchIdols", "UpgradeChance", 50,
                "EN: Percent of workbench refinements that raise the item one level." +
                " RU: Процент улучшений на верстаке, которые поднимают вещь на уровень.",
                true, 2, new AcceptableValueRange<int>(0, 100));
            // DowngradeShare is clamped against the upgrade share. With the defaults 50 and 10,
            // the no-change remainder shown in the tab is 40.
            _downgrade = ConfigCategories.BindConfig<int>(config, "WorkbenchIdols", "DowngradeChance", 10,
                "EN: Percent of workbench refinements after which the item loses one level; the rest" +
                " (40 with the defaults) change nothing. An item that has reached its normal maximum" +
                " never drops below it, and nothing drops below level 1 (such a roll changes" +
                " nothing). The idol is used up every time; nothing breaks." +
                " RU: Процент улучшений на верстаке, после которых вещь теряет уровень; остальные" +
                " (40 по умолчанию) ничего не меняют. Вещь, дошедшая до обычного максимума, ниже него" +
                " не опускается, и ничто не опускается ниже 1-го уровня (такой бросок ничего не меняет)." +
                " Идол тратится каждый раз, ничего не ломается.",
                true, 3, new AcceptableValueRange<int>(0, 100));
            // Registers the key, English and Russian triples so that "$quaveto_wb_entry" and
            // "$quaveto_wb_refine" resolve.
            Shared.AddTexts(Texts);
        }

        /// <summary>
        /// Lowest level a downgrade may reach. An item below its maximum may fall to 1. An item at
        /// or past its maximum keeps the maximum. Example: with max 4, quality 3 gives floor 1, and
        /// quality 5 gives floor 4.
        /// </summary>
        internal static int Floor(ItemDrop.ItemData item)
        {
            int max = item.m_shared.m_maxQuality;
            return item.m_quality < max ? 1 : max;
        }

        /// <summary>
        /// Prefab names. WoodIdolFor looks the two idols up in ObjectDB and matches recipe idols
        /// against the two prefixes.
        /// </summary>
        private const string BattleIdol = "Upgrader0Weapon";
        private const string ProtectionIdol = "Upgrader0Armor";
        private const string WoodIdolPrefix = "Upgrader0";
        private const string BronzeIdolPrefix = "Upgrader1";
        /// <summary>
        /// Compared with CraftTabs.BiomeOf, so that a recipe asking a bronze idol still counts when
        /// its biome value is this one.
        /// </summary>
        private const int Meadows = 0;

        /// <summary>
        /// Private InventoryGui members are reached by reflection. Any of these can be null, and
        /// every use goes through ?. or a type test, so a missing member quietly disables that
        /// step.
        /// </summary>
        private static readonly System.Reflection.FieldInfo? AvailableField =
            AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly System.Reflection.FieldInfo? SelectedField =
            AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly System.Reflection.FieldInfo? CraftRecipeField =
            AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly System.Reflection.FieldInfo? CraftItemField =
            AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly System.Reflection.FieldInfo? CraftTimerField =
            AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
        private static readonly System.Reflection.FieldInfo? ListRootField =
            AccessTools.Field(typeof(InventoryGui), "m_recipeListRoot");
        private static readonly System.Reflection.FieldInfo? ListSpaceField =
            AccessTools.Field(typeof(InventoryGui), "m_recipeListSpace");
        private static readonly System.Reflection.FieldInfo? ListBaseField =
            AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");
        private static readonly System.Reflection.FieldInfo? CraftTypeField =
            AccessTools.Field(typeof(InventoryGui), "m_itemCraftType");
        private static readonly System.Reflection.MethodInfo? AddRecipeMethod =
            AccessTools.Method(typeof(InventoryGui), "AddRecipeToList");
        /// <summary>
        /// Nested type of the entries in m_availableRecipes. Its Recipe, ItemData and
        /// InterfaceElement properties identify a row and its list GameObject.
        /// </summary>
        private static readonly Type? PairType = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
        private static readonly System.Reflection.PropertyInfo? PairRecipe =
            PairType == null ? null : AccessTools.Property(PairType, "Recipe");
        private static readonly System.Reflection.PropertyInfo? PairItem =
            PairType == null ? null : AccessTools.Property(PairType, "ItemData");
        private static readonly System.Reflection.PropertyInfo? PairElement =
            PairType == null ? null : AccessTools.Property(PairType, "InterfaceElement");

        /// <summary>
        /// Row GameObjects added by ListPatch as idol entries. The set is cleared on every list
        /// rebuild, so it only ever holds rows from the current list.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<GameObject> IdolEntries =
            new System.Collections.Generic.HashSet<GameObject>();

        /// <summary>
        /// Key, English and Russian text. The refine line takes the upgrade, no-change and
        /// downgrade percentages in that order.
        /// </summary>
        private static readonly (string key, string eng, string rus)[] Texts =
        {
            ("quaveto_wb_entry", "(idol)", "(идол)"),
            ("quaveto_wb_refine",
                "Wooden idol refinement: {0}% one level up, {1}% no change, {2}% one level down",
                "Улучшение деревянным идолом: {0}% уровень выше, {1}% без изменений, {2}% уровень ниже"),
        };

        private static ConfigEntry<bool>? _enabled;
        private static ConfigEntry<int>? _upgrade;
        private static ConfigEntry<int>? _downgrade;
        /// <summary>
        /// Set by PickPatch whenever an entry is selected. KeepPickPatch and RefinePatch read it.
        /// </summary>
        private static bool _idolSelected;
        /// <summary>
        /// Copy of _idolSelected taken when craft is pressed, so that changing the selection during
        /// the craft timer does not change which craft rolls.
        /// </summary>
        private static bool _idolCrafting;
        /// <summary>
        /// Makes WarnOnce log only the first failure for the whole session.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Recognised by the station's name token, so any station with this name counts, whatever
        /// its level.
        /// </summary>
        private static bool IsWorkbench(CraftingStation? station)
        {
            return station != null && station.m_name == "$piece_workbench";
        }

        /// <summary>The asked piece that would be crafted with its own idol.</summary>
        private static Piece.Requirement? OwnIdol(Recipe? recipe)
        {
            // A recipe with no resource array has no idol to replace.
            if (recipe?.m_resources == null)
            {
                return null;
            }
            // Returns the first upgrader resource that has an item set. Later upgrader resources
            // are ignored by AskFor and WoodIdolFor.
            foreach (Piece.Requirement? resource in recipe.m_resources)
            {
                if (resource != null && resource.m_upgraderResource && resource.m_resItem != null)
                {
                    return resource;
                }
            }
            return null;
        }

        /// <summary>
        /// The wooden idol the item's recipe would be refined with: battle for Meadows
        /// weapons, protection for Meadows armour and shields. Only a recipe asking a
        /// wooden idol, or a bronze one while its biome is the Meadows, counts; tools
        /// are never refined.
        /// </summary>
        internal static bool IsMeadowsGear(Recipe? recipe)
        {
            return WoodIdolFor(recipe) != null;
        }

        private static ItemDrop? WoodIdolFor(Recipe? recipe)
        {
            ItemDrop.ItemData.SharedData? shared = recipe?.m_item?.m_itemData?.m_shared;
            Piece.Requirement? own = OwnIdol(recipe);
            // Items whose maximum quality is 1 or less cannot be raised, so they get no idol
            // entry.
            if (shared == null || own == null || shared.m_maxQuality <= 1)
            {
                return null;
            }
            // Armour pieces and shields take the protection idol, and weapons and bows take the
            // battle idol. Every other item type, tools included, falls to default and gets none.
            string idolName;
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    idolName = ProtectionIdol;
                    break;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    idolName = BattleIdol;
                    break;
                default:
                    return null;
            }
            // OwnIdol returned only requirements with a non-null m_resItem, which is why the
            // null-forgiving operator holds here.
            string name = own.m_resItem!.gameObject.name;
            if (!name.StartsWith(WoodIdolPrefix, StringComparison.Ordinal) &&
                !(name.StartsWith(BronzeIdolPrefix, StringComparison.Ordinal) && CraftTabs.BiomeOf(recipe) == Meadows))
            {
                return null;
            }
            // Returns null before ObjectDB exists, and also when the prefab is missing, so no
            // entry is built in either case.
            GameObject? idol = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(idolName)
                : null;
            return idol != null ? idol.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Puts the idol in the asked slot and returns the requirement, with its own
        /// piece in own, for PutBack to restore; null when nothing was changed.
        /// </summary>
        private static Piece.Requirement? AskFor(Recipe recipe, ItemDrop idol, out ItemDrop? own)
        {
            // Cleared first so that callers always get a defined out value, including on the early
            // return.
            own = null;
            Piece.Requirement? requirement = OwnIdol(recipe);
            // When the requirement already asks this idol there is nothing to restore, so null is
            // returned and PutBack does nothing.
            if (requirement == null || idol == null || requirement.m_resItem == idol)
            {
                return null;
            }
            // The Requirement object belongs to the recipe itself, so the swap changes it for
            // every reader until PutBack restores it. Callers therefore pair this call with
            // PutBack in a finally or finalizer.
            own = requirement.m_resItem;
            requirement.m_resItem = idol;
            return requirement;
        }

        private static void PutBack(Piece.Requirement? requirement, ItemDrop? own)
        {
            // A null requirement means AskFor changed nothing.
            if (requirement != null)
            {
                requirement.m_resItem = own;
            }
        }

        private static bool IsIdolEntry(object? pair)
        {
            // A row counts as an idol row only when its list GameObject was recorded by Mark
            // during the current rebuild.
            GameObject? element = pair == null ? null : PairElement?.GetValue(pair) as GameObject;
            return element != null && IdolEntries.Contains(element);
        }

        private static void WarnOnce(Exception ex)
        {
            if (!_warned)
            {
                _warned = true;
                // Only a warning is logged. The calling patch has already returned or skipped its
                // change, so the game's own code path continues.
                Shared.Log.LogWarning("QUAVETO: workbench idol refinement failed, the workbench stays vanilla. " + ex);
            }
        }

        /// <summary>
        /// Workbench only: while an idol refinement is active, the upgrader flag is
        /// off for the panel update and set again afterwards.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel))]
        private static class ListGuardPatch
        {
            /// <summary>
            /// Raises nothing itself. If the upgrader flag is up only because RefinePatch set it
            /// (Active), the flag is lowered for this panel update, and __state remembers to raise
            /// it again.
            /// </summary>
            private static void Prefix(out bool __state)
            {
                CraftingStation? station = Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetCurrentCraftingStation()
                    : null;
                __state = Active && IsWorkbench(station) && station.m_upgrader;
                if (__state)
                {
                    station.m_upgrader = false;
                }
            }

            /// <summary>
            /// Runs even when the method throws, so the flag that RefinePatch's finalizer lowers
            /// later is never left lowered in the middle.
            /// </summary>
            private static void Finalizer(bool __state)
            {
                CraftingStation? station = Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetCurrentCraftingStation()
                    : null;
                if (__state && IsWorkbench(station))
                {
                    station.m_upgrader = true;
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
        [HarmonyPriority(Priority.HigherThanNormal)]
        private static class ListPatch
        {
            private static void Postfix(InventoryGui __instance, System.Collections.Generic.List<Recipe> recipes)
            {
                // The list rows are rebuilt by the original method, so the old GameObjects no
                // longer belong to the list.
                IdolEntries.Clear();
                try
                {
                    Player? player = Player.m_localPlayer;
                    CraftingStation? station = player != null ? player.GetCurrentCraftingStation() : null;
                    // Extra rows are added only on the upgrade tab of a workbench whose own
                    // upgrader flag is off, and only when the private AddRecipeToList was found.
                    if (!Enabled || recipes == null || __instance.InCraftTab() ||
                        !IsWorkbench(station) || station.m_upgrader || AddRecipeMethod == null)
                    {
                        return;
                    }
                    if (AvailableField?.GetValue(__instance) is not IList available)
                    {
                        return;
                    }
                    Inventory inventory = player.GetInventory();
                    // Row count before idol rows are added, used afterwards to tell whether the
                    // list grew.
                    int vanilla = available.Count;
                    foreach (Recipe recipe in recipes)
                    {
                        ItemDrop? idol = WoodIdolFor(recipe);
                        // A recipe gets idol rows only while the player carries at least one of
                        // the idol it would use.
                        if (idol == null || inventory.CountItems(idol.m_itemData.m_shared.m_name, -1, true) <= 0)
                        {
                            continue;
                        }
                        string itemName = recipe.m_item.m_itemData.m_shared.m_name;
                        // One idol row is added for each carried copy of the item, matched by
                        // shared name, as a separate upgrade target.
                        foreach (ItemDrop.ItemData? item in inventory.GetAllItems())
                        {
                            if (item?.m_shared == null || item.m_shared.m_name != itemName)
                            {
                                continue;
                            }
                            bool canCraft;
                            Piece.Requirement? asked;
                            ItemDrop? own;
                            // The idol is swapped in and the station flagged as an upgrader only
                            // for the requirement check. The finally block lowers the flag, which
                            // was off as checked above, and restores the requirement even if
                            // HaveRequirements throws.
                            asked = AskFor(recipe, idol, out own);
                            station.m_upgrader = true;
                            try
                            {
                                // Checks the level above the item's current one, which is the
                                // level the refinement would produce.
                                canCraft = player.HaveRequirements(recipe, false, item.m_quality + 1, 1);
                            }
                            finally
                            {
                                station.m_upgrader = false;
                                PutBack(asked, own);
                            }
                            // The original list builder creates the row. Its pair is appended to
                            // the available list, so the last element is the row that was just
                            // added.
                            AddRecipeMethod.Invoke(__instance, new object[] { player, recipe, item, canCraft });
                            Mark(available[available.Count - 1]);
                        }
                    }
                    // Height of the list content is recomputed only when rows were added. Example:
                    // 12 rows with a 30-unit spacing give 360, unless the base size is larger.
                    if (available.Count != vanilla && ListRootField?.GetValue(__instance) is RectTransform root)
                    {
                        float space = ListSpaceField?.GetValue(__instance) is float size ? size : 30f;
                        float baseSize = ListBaseField?.GetValue(__instance) is float was ? was : 0f;
                        root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                            Mathf.Max(baseSize, available.Count * space));
                    }
                }
                catch (Exception ex)
                {
                    WarnOnce(ex);
                }
            }

            private static void Mark(object pair)
            {
                // A row whose GameObject cannot be read is neither recorded nor labelled.
                if (PairElement?.GetValue(pair) is not GameObject element)
                {
                    return;
                }
                IdolEntries.Add(element);
                // Appends the localized "(idol)" marker to the row's "name" child so the two rows
                // of the same item can be told apart.
                TMP_Text? label = element.transform.Find("name")?.GetComponent<TMP_Text>();
                if (label != null)
                {
                    label.text = label.text + " " + Abilities.Localize("$quaveto_wb_entry");
                }
            }
        }

        /// <summary>Remembers which kind of entry was picked.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetRecipe))]
        private static class PickPatch
        {
            private static void Postfix(InventoryGui __instance, int index)
            {
                // An index that is negative or past the end counts as a vanilla pick.
                _idolSelected = index >= 0 && AvailableField?.GetValue(__instance) is IList available &&
                    index < available.Count && IsIdolEntry(available[index]);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.GetSelectedRecipeIndex))]
        private static class KeepPickPatch
        {
            private static void Postfix(InventoryGui __instance, ref int __result)
            {
                try
                {
                    // Nothing is redirected when there are no idol rows, or when the returned row
                    // is already of the picked kind.
                    if (IdolEntries.Count == 0 || __result < 0 || PairRecipe == null || PairItem == null ||
                        AvailableField?.GetValue(__instance) is not IList available ||
                        __result >= available.Count || IsIdolEntry(available[__result]) == _idolSelected)
                    {
                        return;
                    }
                    // The vanilla row and the idol row of one item share the same Recipe and
                    // ItemData objects, and these are compared by reference. Example: with the
                    // vanilla row at 3, its idol twin at 7 and an idol pick, a result of 3 becomes
                    // 7.
                    object pick = available[__result];
                    object recipe = PairRecipe.GetValue(pick);
                    object item = PairItem.GetValue(pick);
                    for (int i = 0; i < available.Count; i++)
                    {
                        if (i != __result && IsIdolEntry(available[i]) == _idolSelected &&
                            PairRecipe.GetValue(available[i]) == recipe && PairItem.GetValue(available[i]) == item)
                        {
                            __result = i;
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    WarnOnce(ex);
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
        private static class CraftPressedPatch
        {
            private static void Prefix()
            {
                // Copied at the press so the roll follows the row that started the craft.
                _idolCrafting = _idolSelected;
            }
        }

        /// <summary>
        /// The refinement roll of an idol entry: the game makes the item one level up and uses the
        /// idol; then UpgradeShare keeps the new level, DowngradeShare puts the item one level
        /// below its old one (never under Floor), and every other roll gives the old level back.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class RollPatch
        {
            private static void Prefix(Player player, ItemDrop.ItemData ___m_craftUpgradeItem,
                out (Vector2i At, string Name, int Level, int Floor) __state)
            {
                ItemDrop.ItemData? item = ___m_craftUpgradeItem;
                CraftingStation? station = player != null ? player.GetCurrentCraftingStation() : null;
                // Only the idol entry picked when the craft began, at the workbench, rolls. The
                // upgrade makes a new item, so the old one's cell, name and level are taken now.
                __state = _idolCrafting && item?.m_shared != null && IsWorkbench(station)
                    ? (item.m_gridPos, item.m_shared.m_name, item.m_quality, Floor(item)) : default;
            }

            private static void Postfix(Player player, (Vector2i At, string Name, int Level, int Floor) __state)
            {
                // Nothing was captured, because the craft was not an idol craft at the workbench.
                if (__state.Name == null || player == null)
                {
                    return;
                }
                // The made item is found by the old one's cell and name; a craft that did not
                // raise it (refused or capped) is left alone.
                ItemDrop.ItemData? made = player.GetInventory().GetItemAt(__state.At.x, __state.At.y);
                // The made item is found at the old item's cell.
                if (made?.m_shared == null || made.m_shared.m_name != __state.Name || made.m_quality <= __state.Level)
                {
                    return;
                }
                // Below UpgradeShare the raised level stays. From UpgradeShare up to UpgradeShare
                // + DowngradeShare the item drops one below its old level, but only if that is not
                // under Floor. Any other roll restores the old level. Example with the defaults,
                // old level 3 and max 4: roll 0.55 gives 2, and roll 0.7 gives 3.
                float roll = UnityEngine.Random.value;
                if (roll >= UpgradeShare)
                {
                    made.m_quality = roll < UpgradeShare + DowngradeShare && __state.Level - 1 >= __state.Floor
                        ? __state.Level - 1 : __state.Level;
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        private static class RefinePatch
        {
            private sealed class State
            {
                internal Piece.Requirement? Asked;
                internal ItemDrop? Own;
            }

            private static void Prefix(InventoryGui __instance, Player player, out State? __state)
            {
                __state = null;
                try
                {
                    CraftingStation? station = player != null ? player.GetCurrentCraftingStation() : null;
                    // A station that is already an upgrader is left to its own behaviour. The swap
                    // applies only to a plain workbench.
                    if (!Enabled || !IsWorkbench(station) || station.m_upgrader)
                    {
                        return;
                    }
                    // While crafting, the recipe and item being crafted count;
                    // otherwise the selected entry does.
                    Recipe? recipe;
                    ItemDrop.ItemData? item;
                    bool picked;
                    // A non-negative craft timer is read as a craft in progress, so the recipe and
                    // item held for that craft are used instead of the current selection.
                    if (CraftTimerField?.GetValue(__instance) is float timer && timer >= 0f)
                    {
                        recipe = CraftRecipeField?.GetValue(__instance) as Recipe;
                        item = CraftItemField?.GetValue(__instance) as ItemDrop.ItemData;
                        picked = _idolCrafting;
                    }
                    else
                    {
                        object? selected = SelectedField?.GetValue(__instance);
                        recipe = selected != null ? PairRecipe?.GetValue(selected) as Recipe : null;
                        item = selected != null ? PairItem?.GetValue(selected) as ItemDrop.ItemData : null;
                        picked = _idolSelected;
                    }
                    // A vanilla row, or a recipe with no wooden idol, leaves __state null, and
                    // then the postfix and finalizer do nothing.
                    ItemDrop? idol = picked && item != null ? WoodIdolFor(recipe) : null;
                    if (idol != null)
                    {
                        __state = new State();
                        // The requirement swap and the raised flag stay in place for the whole
                        // original UpdateRecipe, and are undone only in the finalizer.
                        __state.Asked = AskFor(recipe!, idol, out __state.Own);
                        station.m_upgrader = true;
                        Active = true;
                    }
                }
                catch (Exception ex)
                {
                    WarnOnce(ex);
                }
            }

            private static void Postfix(InventoryGui __instance, State? __state)
            {
                if (__state != null)
                {
                    // The craft type line shows the idol chances and their remainder.
                    if (CraftTypeField?.GetValue(__instance) is TMP_Text type)
                    {
                        // Rounds the shares back to whole percents. With the defaults the line
                        // reads 50, 40 and 10.
                        int upgrade = Mathf.RoundToInt(UpgradeShare * 100f);
                        int downgrade = Mathf.RoundToInt(DowngradeShare * 100f);
                        type.text = Abilities.Format("$quaveto_wb_refine", upgrade, 100 - upgrade - downgrade, downgrade);
                    }
                }
            }

            /// <summary>
            /// Runs even when UpdateRecipe throws, so the recipe's own idol and the workbench flag
            /// are always restored once a swap was made.
            /// </summary>
            private static void Finalizer(Player player, State? __state)
            {
                if (__state == null)
                {
                    return;
                }
                // Cleared first, so a ListGuardPatch run after this point no longer lowers the
                // flag.
                Active = false;
                PutBack(__state.Asked, __state.Own);
                CraftingStation? station = player != null ? player.GetCurrentCraftingStation() : null;
                if (IsWorkbench(station))
                {
                    station.m_upgrader = false;
                }
            }
        }
    }
}

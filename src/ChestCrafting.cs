/*
 * Lets the local player's crafting, upgrading, building and planting count and spend items from
 * nearby chests. Harmony transpilers rewrite the game's inventory count calls to CountItems and
 * HaveItem here, which add chest totals only while a prefix has set _countMode for the local
 * player; finalizers reset it. Spending is scoped by the DoCrafting and UpdatePlacement patches
 * through _consumeMode: ConsumePatch's prefix records what the inventory lacks, and its postfix
 * takes that from chests, nearest first. Refresh rebuilds the shared chest cache at most every
 * half second unless _dirty is set, and the requirement UI reads the same cache to show totals.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace QUAVETO
{
    // Crafts, upgrades, builds and plants from the chests around the player. Your inventory is
    // spent first, then the nearest chests; only chests the player may use are counted.
    // The requirement checks count the chests, and ConsumeResources takes what the inventory
    // lacks out of them afterwards.
    internal static class ChestCrafting
    {
        /// <summary>
        /// Minimum seconds between two rebuilds of the chest cache in Refresh; a set _dirty flag
        /// forces one sooner.
        /// </summary>
        const float RefreshSeconds = 0.5f;

        /// <summary>
        /// None means chests are not used. Placement only marks the placement scope; ConsumePatch
        /// turns it into Build or Plant from the selected piece, and Allowed returns false for both
        /// None and Placement.
        /// </summary>
        enum Mode { None, Craft, Build, Plant, Placement }

        /// <summary>
        /// True when Shared.Replaced reports this feature as taken over; it turns off chest
        /// counting, taking and the totals overlay alike.
        /// </summary>
        static bool _replaced;
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _range;
        static ConfigEntry<bool> _crafting, _building, _planting, _showTotals;

        // Decides which requirements a game check counts and what the finalizer takes.
        static Mode _countMode, _consumeMode;
        /// <summary>
        /// The Time.time before which Refresh keeps its cached results.
        /// </summary>
        static float _nextRefresh;
        /// <summary>
        /// The chests found by the last Refresh; Totals and ByQuality are summed from exactly this
        /// list.
        /// </summary>
        static readonly List<Transfer.Chest> Nearby = new List<Transfer.Chest>();
        /// <summary>
        /// A separate list for ConsumePatch.Postfix, so its fresh scan and distance sort leave
        /// Nearby and the cached totals untouched.
        /// </summary>
        static readonly List<Transfer.Chest> Scratch = new List<Transfer.Chest>();
        /// <summary>
        /// Item name to stack sum over Nearby, any quality; only items at or above the current
        /// world level are added.
        /// </summary>
        static readonly Dictionary<string, int> Totals = new Dictionary<string, int>();
        /// <summary>
        /// The same sums, split by name and quality, for checks that ask for one exact quality.
        /// </summary>
        static readonly Dictionary<(string, int), int> ByQuality = new Dictionary<(string, int), int>();
        /// <summary>
        /// Entries are added per piece and never removed, so a piece is classified once for the
        /// life of the process.
        /// </summary>
        static readonly Dictionary<Piece, bool> IsPlantPiece = new Dictionary<Piece, bool>();

        // Set when the range changes or items were taken from the chests.
        static bool _dirty = true;

        // The requirement and player of the element SetupRequirement is filling in.
        static Piece.Requirement _uiRequirement;
        static Player _uiPlayer;
        /// <summary>
        /// Set by RequirementUiPatch.Transpiler when it redirected the name setter; the UI postfix
        /// then stays out of the way so the total is not appended twice.
        /// </summary>
        static bool _nameHooked;
        /// <summary>
        /// Per label, the name and total last shown and the formatted text built from them.
        /// </summary>
        static readonly Dictionary<TMP_Text, (string name, int total, string text)> Labels =
            new Dictionary<TMP_Text, (string, int, string)>();

        internal static void Bind(ConfigFile config)
        {
            // Read once at bind time; every later check uses this stored result.
            _replaced = Shared.Replaced("com.example.jgqol", "crafting from chests");

            _enabled = ConfigCategories.BindConfig(config, "CraftFromChests", "Enabled", true,
                "EN: When true, crafting, building and planting can use materials from chests near " +
                "you. Your inventory is used first, then the nearest chests. Only chests you may open " +
                "count: not private ones of others, not ones someone has open, not on ships. " +
                "RU: Если true, крафт, строительство и посадка могут брать материалы из ящиков рядом. " +
                "Сначала тратится инвентарь, потом ближайшие ящики. Считаются только ящики, которые вам " +
                "можно открыть: не чужие личные, не открытые кем-то и не на кораблях.",
                true, 1);
            _range = ConfigCategories.BindConfig(config, "CraftFromChests", "Range", 50f,
                "EN: Radius in meters around you in which chests count. Also the chest radius of " +
                "AutoSupply when its RangeMeters is 0. " +
                "RU: Радиус вокруг вас в метрах, в котором учитываются ящики. Также радиус ящиков для " +
                "AutoSupply, если там RangeMeters = 0.",
                true, 2, new AcceptableValueRange<float>(1f, 200f));
            _crafting = ConfigCategories.BindConfig(config, "CraftFromChests", "Crafting", true,
                "EN: Crafting and upgrading at stations use chests. " +
                "RU: Крафт и улучшение на станциях берут из ящиков.",
                true, 3);
            _building = ConfigCategories.BindConfig(config, "CraftFromChests", "Building", true,
                "EN: Building with the hammer uses chests. " +
                "RU: Строительство молотом берёт из ящиков.",
                true, 4);
            _planting = ConfigCategories.BindConfig(config, "CraftFromChests", "Planting", true,
                "EN: Planting with the cultivator uses chests. " +
                "RU: Посадка культиватором берёт из ящиков.",
                true, 5);
            _showTotals = ConfigCategories.BindConfig(config, "CraftFromChests", "ShowTotals", true,
                "EN: When true, the materials of a recipe or a building piece show how many you have in " +
                "total, in your inventory and in the chests within Range, for example Wood (506). Works " +
                "even when Crafting or Building do not take from chests. Each player's own setting. " +
                "RU: Если true, у материалов рецепта или постройки видно, сколько их всего: в инвентаре и в ящиках в " +
                "радиусе Range, например Древесина (506). Работает, даже если Crafting или Building не берут из ящиков. " +
                "Своя настройка у каждого игрока.",
                false, 6);
            // Marks the cache stale so the next count rescans with the new radius at once instead
            // of after the half-second window.
            _range.SettingChanged += delegate { _dirty = true; };
        }

        // Clamped, as the config file may hold any value.
        internal static float Range => _range == null ? 50f : Mathf.Clamp(_range.Value, 1f, 200f);

        // False when the feature is off, replaced by another mod, or off for this kind of use.
        static bool Allowed(Mode mode)
        {
            // A null _enabled means Bind has not run yet, which counts as off; the per-use toggles
            // are only read after this passes.
            if (_replaced || _enabled == null || !_enabled.Value) return false;
            switch (mode)
            {
                case Mode.Craft: return _crafting.Value;
                case Mode.Build: return _building.Value;
                case Mode.Plant: return _planting.Value;
                default: return false;
            }
        }

        // Cached per piece in IsPlantPiece.
        static bool IsPlant(Piece piece)
        {
            if (piece == null) return false;
            if (!IsPlantPiece.TryGetValue(piece, out bool plant))
            {
                // A piece counts as a plant if it carries a Plant component or may only be placed
                // on cultivated ground.
                plant = piece.GetComponent<Plant>() != null || piece.m_cultivatedGroundOnly;
                IsPlantPiece[piece] = plant;
            }
            return plant;
        }

        /// <summary>
        /// A null piece is not a plant, so it falls back to Build.
        /// </summary>
        static Mode PieceMode(Piece piece) =>
            IsPlant(piece) ? Mode.Plant : Mode.Build;

        // Fills `into` with the chests near the player that the player may take from. One list
        // reused from call to call instead of a new one on every check.
        static void FindNearby(Player player, List<Transfer.Chest> into)
        {
            // Cleared first, so callers get only this scan's chests.
            into.Clear();
            Transfer.Prune();
            Vector3 position = player.transform.position;
            // Squared distances avoid a square root: with Range 50 the bound is 2500, and a chest
            // 30 and 40 units away on two axes sits at exactly 2500 and is still included.
            float rangeSquared = Range * Range;
            long playerId = player.GetPlayerID();
            foreach (var chest in Transfer.Chests)
            {
                if ((chest.Transform.position - position).sqrMagnitude <= rangeSquared &&
                    Transfer.CanUse(chest, playerId))
                    into.Add(chest);
            }
        }

        static void Refresh(Player player)
        {
            // Example: a call at 10.0 s rebuilds, one at 10.3 s returns the cache, one at 10.5 s
            // rebuilds, unless _dirty was set in between.
            if (!_dirty && Time.time < _nextRefresh) return;
            _dirty = false;
            _nextRefresh = Time.time + RefreshSeconds;
            FindNearby(player, Nearby);
            Totals.Clear();
            ByQuality.Clear();
            // Example: at world level 2, a stack of level 1 is skipped while stacks of levels 2
            // and 3 are counted.
            int worldLevel = Game.m_worldLevel;
            foreach (var chest in Nearby)
            {
                var items = chest.Container.GetInventory().GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    // The game does not count an item at a lower difficulty clock;
                    // equal or higher ones count.
                    if (item.m_worldLevel < worldLevel) continue;
                    // A missing key leaves old at 0, so the first stack of a name starts the sum.
                    Totals.TryGetValue(item.m_shared.m_name, out int old);
                    Totals[item.m_shared.m_name] = old + item.m_stack;
                    var key = (item.m_shared.m_name, item.m_quality);
                    ByQuality.TryGetValue(key, out int oldQuality);
                    ByQuality[key] = oldQuality + item.m_stack;
                }
            }
        }

        // What the nearby chests add to a count of the local player's inventory while a
        // requirement check is running.
        static int ChestCount(Inventory inventory, string name, int quality)
        {
            var player = Player.m_localPlayer;
            // Returns 0 outside a requirement check, for any inventory other than the local
            // player's own (compared by reference), or when that kind of use is off.
            if (_countMode == Mode.None || player == null || (object)inventory != (object)player.GetInventory() ||
                !Allowed(_countMode)) return 0;
            Refresh(player);
            // A negative quality means any quality and reads Totals; otherwise only stacks of that
            // exact quality in ByQuality count.
            return quality < 0
                ? (Totals.TryGetValue(name, out int total) ? total : 0)
                : (ByQuality.TryGetValue((name, quality), out int same) ? same : 0);
        }

        // The cultivator's count: the inventory plus, for the local player, the nearby chests.
        internal static int PlantAvailable(Player player, string name)
        {
            // The inventory is counted at any quality; the chest part adds the cached totals only
            // for the local player with planting allowed.
            int inventory = player.GetInventory().CountItems(name, -1);
            if (player != Player.m_localPlayer || !Allowed(Mode.Plant)) return inventory;
            Refresh(player);
            return inventory + (Totals.TryGetValue(name, out int nearby) ? nearby : 0);
        }

        /// <summary>
        /// Static, with the inventory as first parameter, so a rewritten instance call finds its
        /// arguments on the stack in the same order.
        /// </summary>
        public static int CountItems(Inventory inventory, string name, int quality, bool matchWorldLevel)
        {
            return inventory.CountItems(name, quality, matchWorldLevel) + ChestCount(inventory, name, quality);
        }

        public static bool HaveItem(Inventory inventory, string name, bool matchWorldLevel)
        {
            // The chests are only asked when the inventory alone has none.
            return inventory.HaveItem(name, matchWorldLevel) || ChestCount(inventory, name, -1) > 0;
        }

        // Points `CountItems(string, int, bool)` and `HaveItem(string, bool)` at this class.
        static IEnumerable<CodeInstruction> SwapCounts(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            // The exact overloads are looked up, so calls to other CountItems or HaveItem
            // overloads stay as they are.
            var count = AccessTools.Method(typeof(Inventory), nameof(Inventory.CountItems),
                new[] { typeof(string), typeof(int), typeof(bool) });
            var have = AccessTools.Method(typeof(Inventory), nameof(Inventory.HaveItem),
                new[] { typeof(string), typeof(bool) });
            var myCount = AccessTools.Method(typeof(ChestCrafting), nameof(CountItems));
            var myHave = AccessTools.Method(typeof(ChestCrafting), nameof(HaveItem));
            int swapped = 0;
            foreach (var instruction in instructions)
            {
                // The opcode becomes Call because the target is static; the receiver already on
                // the stack becomes its first argument.
                if (instruction.Calls(count)) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = myCount; swapped++; }
                else if (instruction.Calls(have)) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = myHave; swapped++; }
                yield return instruction;
            }
            // Logged once per patched method when no call was rewritten; that method then counts
            // the inventory only.
            if (swapped == 0)
                Shared.Log.LogWarning($"QUAVETO: {original.DeclaringType?.Name}.{original.Name} layout changed; it does not see chests.");
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        static class RecipeCheckPatch
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original) =>
                SwapCounts(instructions, original);

            /// <summary>
            /// __0 is the recipe. Recipes that need only one of their ingredients leave _countMode
            /// at None, so their checks see the inventory alone.
            /// </summary>
            static void Prefix(Player __instance, Recipe __0) =>
                _countMode = __instance == Player.m_localPlayer && __0 != null && !__0.m_requireOnlyOneIngredient
                    ? Mode.Craft : Mode.None;

            /// <summary>
            /// A finalizer runs even when the original throws, so _countMode never stays set into
            /// later unrelated counts.
            /// </summary>
            static void Finalizer() => _countMode = Mode.None;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        static class PieceCheckPatch
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original) =>
                SwapCounts(instructions, original);

            // PieceMode decides whether the Building or the Planting toggle applies to this check.
            static void Prefix(Player __instance, Piece piece) =>
                _countMode = __instance == Player.m_localPlayer ? PieceMode(piece) : Mode.None;

            static void Finalizer() => _countMode = Mode.None;
        }

        // What the player spends at a station, crafting or upgrading.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        static class CraftScopePatch
        {
            /// <summary>
            /// Scopes every ConsumeResources call made while crafting, so consumption elsewhere
            /// never reaches the chests.
            /// </summary>
            static void Prefix() => _consumeMode = Mode.Craft;
            static void Finalizer() => _consumeMode = Mode.None;
        }

        // Building and planting.
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        static class PlacementScopePatch
        {
            /// <summary>
            /// The piece is not known here; ConsumePatch resolves it from the selected piece.
            /// </summary>
            static void Prefix() => _consumeMode = Mode.Placement;
            static void Finalizer() => _consumeMode = Mode.None;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        static class ConsumePatch
        {
            // Amounts short in the player's inventory, before ConsumeResources takes any away.
            static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier, out List<(string name, int amount)> __state)
            {
                // A null state makes the postfix do nothing.
                __state = null;
                if (__instance != Player.m_localPlayer || requirements == null || _consumeMode == Mode.None) return;
                if (!Allowed(_consumeMode == Mode.Placement ? PieceMode(__instance.GetSelectedPiece()) : _consumeMode)) return;
                var station = __instance.GetCurrentCraftingStation();
                var inventory = __instance.GetInventory();
                foreach (var req in requirements)
                {
                    if (req == null || req.m_resItem == null) continue;
                    // At a station, only requirements whose m_upgraderResource matches the
                    // station's m_upgrader are considered; without a station, upgrader resources
                    // are skipped.
                    if (station != null && station.m_upgrader != req.m_upgraderResource) continue;
                    if (station == null && req.m_upgraderResource) continue;
                    // Example: GetAmount gives 5 at this level and multiplier is 2, so 10 are
                    // needed; with 7 of that quality and world level in the inventory, a shortage
                    // of 3 is recorded.
                    int amount = req.GetAmount(qualityLevel) * multiplier;
                    string name = req.m_resItem.m_itemData.m_shared.m_name;
                    // Counted before the original runs, while the inventory still holds everything
                    // it will give up.
                    int short_ = amount - inventory.CountItems(name, itemQuality, true);
                    if (short_ > 0) (__state ??= new List<(string, int)>()).Add((name, short_));
                }
            }

            // ConsumeResources has already removed what the inventory held: the rest comes out of
            // the nearest chests, and what cannot be taken is logged.
            static void Postfix(Player __instance, int itemQuality, List<(string name, int amount)> __state)
            {
                if (__state == null) return;
                // A fresh scan rather than the cache, so the chests are current at the moment of
                // taking.
                FindNearby(__instance, Scratch);
                Vector3 center = __instance.transform.position;
                // Once per crafting or placement instead of once per chest and shortage.
                Scratch.Sort((a, b) => ((a.Transform.position - center).sqrMagnitude)
                    .CompareTo((b.Transform.position - center).sqrMagnitude));
                foreach (var shortage in __state)
                {
                    var (name, short_) = shortage;
                    foreach (var chest in Scratch)
                    {
                        // Transfer.Take returns how many it removed. Example: shortage 3, the
                        // nearest chest yields 2, the next 1, and the loop stops.
                        short_ -= Transfer.Take(chest, name, short_, itemQuality);
                        if (short_ <= 0) break;
                    }
                    // What no chest could cover is only logged.
                    if (short_ > 0) Shared.Log.LogWarning($"QUAVETO: nearby chests were {short_} {name} short.");
                }
                // Forces the next count to rescan, since the chests just lost items.
                _dirty = true;
            }
        }

        // Sets the name an element shows, with the total after it:
        //   Iron (76)
        public static void SetRequirementName(TMP_Text label, string name)
        {
            if (label == null) return;
            string text = name;
            // These are set by RequirementUiPatch.Prefix and cleared by its finalizer, so outside
            // SetupRequirement they are null and the name is shown unchanged.
            var req = _uiRequirement;
            var player = _uiPlayer;
            // Only the local player's own total, with the overlay on and the feature not replaced.
            if (req?.m_resItem != null && player != null && player == Player.m_localPlayer &&
                _showTotals != null && _showTotals.Value && !_replaced)
            {
                string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                Refresh(player);
                Totals.TryGetValue(itemName, out int chest);
                // The inventory counts at any quality, added to the chest total, so the figure is
                // the overall amount the player has access to.
                int total = player.GetInventory().CountItems(itemName, -1) + chest;
                // The text is built again only when the name or the total changed.
                if (!Labels.TryGetValue(label, out var hit) || hit.total != total || hit.name != name)
                {
                    // Clearing everything once past 256 labels keeps the cache bounded; entries
                    // are simply rebuilt on next use.
                    if (Labels.Count > 256) Labels.Clear();
                    // Example: name Iron and total 76 give Iron followed by a bold green (76).
                    hit = (name, total, $"{name} <b><color=#7FE05A>({total})</color></b>");
                    Labels[label] = hit;
                }
                text = hit.text;
            }
            // Always assigns, because this call replaces the game's own text setter.
            label.text = text;
        }

        // The requirement elements of the crafting and building panels. The transpiler swaps the
        // counts and routes the localized name through SetRequirementName; if that hook is not
        // found, the postfix appends the total to the name instead.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        static class RequirementUiPatch
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
            {
                // Finds the first text setter called straight after Localize(string) and calls
                // SetRequirementName in its place; the label and the localized string are already
                // on the stack in that order.
                var localize = AccessTools.Method(typeof(Localization), nameof(Localization.Localize), new[] { typeof(string) });
                var setText = AccessTools.PropertySetter(typeof(TMP_Text), nameof(TMP_Text.text));
                var setName = AccessTools.Method(typeof(ChestCrafting), nameof(SetRequirementName));
                bool hooked = false;
                CodeInstruction previous = null;
                // Counts are swapped first, so the UI's own availability checks also see the
                // chests.
                foreach (var instruction in SwapCounts(instructions, original))
                {
                    if (!hooked && localize != null && setText != null && setName != null &&
                        previous != null && previous.Calls(localize) && instruction.Calls(setText))
                    { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = setName; hooked = true; }
                    previous = instruction;
                    yield return instruction;
                }
                // Recorded when the patch is applied and read by every later postfix.
                _nameHooked = hooked;
            }

            static void Prefix(Piece.Requirement req, Player player, bool craft)
            {
                _uiRequirement = req;
                _uiPlayer = player;
                // Other players' elements get no chest counts.
                if (player != Player.m_localPlayer) { _countMode = Mode.None; return; }
                // Crafting panels use the Crafting toggle; building panels use Building or
                // Planting according to the selected piece.
                _countMode = craft ? Mode.Craft : PieceMode(player.GetSelectedPiece());
            }

            // `__result` is false for an element the game hides.
            static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool __result)
            {
                // A fallback used only when the name hook was not installed; it appends to the
                // text the game already set.
                if (_nameHooked || !__result || _showTotals == null || !_showTotals.Value || _replaced ||
                    req?.m_resItem == null || elementRoot == null || player == null || player != Player.m_localPlayer) return;
                // The element's name label is looked up by its child name; an inactive label is
                // left alone.
                var nameRoot = elementRoot.Find("res_name");
                var label = nameRoot != null ? nameRoot.GetComponent<TMP_Text>() : null;
                if (label == null || !label.gameObject.activeSelf) return;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                Refresh(player);
                Totals.TryGetValue(name, out int chest);
                int total = player.GetInventory().CountItems(name, -1) + chest;
                label.text = $"{label.text} <b><color=#7FE05A>({total})</color></b>";
            }

            /// <summary>
            /// Clears the UI statics after each element, even when it throws, so SetRequirementName
            /// and counts outside this method see none of them.
            /// </summary>
            static void Finalizer() { _countMode = Mode.None; _uiRequirement = null; _uiPlayer = null; }
        }
    }
}

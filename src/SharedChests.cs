/*
 * Lets several players keep one chest open at once without moving its ZDO ownership: the first
 * opener stays owner, and everyone else becomes a viewer of the synced contents. The owner's open
 * request is answered with a forced ZDO send instead of a denial. The inventory screen's IsOwner
 * check is redirected to CanShow, which keeps reloading the viewer's copy. Every take, put, move,
 * take-all and stack-all a viewer makes is sent as a chest RPC that only the owner applies.
 * Whatever the owner removes or refuses comes back through the routed Give RPC and lands in the
 * viewer's inventory or at their feet.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// With this on, several players can have one chest open at once: the first one to open it
    /// stays its operator (its ZDO owner), the others see the contents live and their moves are
    /// applied by the operator, so nothing is duplicated or lost.
    /// </summary>
    internal static class SharedChests
    {
        /// <summary>
        /// Plugin id passed to Shared.Replaced; when that reports true, _replaced keeps On false
        /// and every patch here takes its vanilla path.
        /// </summary>
        internal const string MultiUserChestGuid = "com.maxsch.valheim.MultiUserChest";

        private static ConfigEntry<bool> _enabled;
        private static bool _replaced;

        internal static void Bind(ConfigFile config)
        {
            // Checked before the config entry is bound, so a replaced feature never reads the
            // setting at all.
            _replaced = Shared.Replaced(MultiUserChestGuid, "shared chests");
            _enabled = ConfigCategories.BindConfig(config, "SharedChests", "Enabled", true,
                "EN: When true, several players can have the same chest open at once. The first one keeps it; the others see its contents " +
                "live and their moves go through the first one, so nothing is duplicated or lost. Crafting from chests also uses chests " +
                "someone has open. False = vanilla: a chest in use cannot be opened. The server value wins. " +
                "RU: Если true, один ящик могут открыть несколько игроков сразу. Первый остаётся его владельцем; остальные видят " +
                "содержимое вживую, а их перемещения проходят через первого, поэтому ничего не удваивается и не теряется. Крафт из ящиков " +
                "тоже берёт из ящиков, которые кто-то открыл. False — ваниль: открытый кем-то ящик не открывается. Решает сервер.");

            // Registers the viewer message below, so "$msg_quaveto_chest_viewer" has English and
            // Russian text.
            Shared.AddTexts(Texts);
        }

        /// <summary>
        /// Master switch read by every patch. It is false until Bind has run, because _enabled is
        /// still null then.
        /// </summary>
        internal static bool On => !_replaced && _enabled != null && _enabled.Value;

        // ---- viewing a chest someone else owns ---------------------------------------------

        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView =
            Shared.FieldRef<Container, ZNetView>("m_nview");

        /// <summary>
        /// Revision of the ZDO data this Container last loaded. CanShow compares it with the ZDO's
        /// DataRevision to decide whether a reload is needed.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, uint> ContainerRevision =
            Shared.FieldRef<Container, uint>("m_lastRevision");

        /// <summary>
        /// Each bound delegate below is null-checked where it is used, so a member that cannot be
        /// found only disables the step that needs it.
        /// </summary>
        private static readonly Func<Container, bool> LoadContainer =
            Shared.BindMethod<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));

        private static readonly Func<Container, long, bool> ContainerAccess =
            Shared.BindMethod<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));

        /// <summary>
        /// Direct access to the item list, which lets WriteItems place items without AddItem
        /// merging them into stacks.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> InventoryItems =
            Shared.FieldRef<Inventory, List<ItemDrop.ItemData>>("m_inventory");

        /// <summary>
        /// Raised after a swap in OnMove, because editing m_gridPos directly does not announce the
        /// change itself.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> InventoryChanged =
            Shared.BindMethod<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));

        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            Shared.FieldRef<InventoryGui, Container>("m_currentContainer");

        /// <summary>
        /// Called with a null item by CancelDrag to drop whatever the viewer is dragging.
        /// </summary>
        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDragItem =
            Shared.BindMethod<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));

        /// <summary>The chest the local player has open while someone else owns it, else null.</summary>
        private static Container RemoteView()
        {
            // Returns null when the feature is off, no inventory screen exists, or the GUI field
            // could not be bound; callers then let vanilla run.
            if (!On || InventoryGui.instance == null || CurrentContainer == null)
            {
                return null;
            }
            Container container = CurrentContainer(InventoryGui.instance);
            ZNetView view = container != null && ContainerView != null ? ContainerView(container) : null;
            // A view that is valid but not owned here means this peer is only a viewer; on the
            // owner's own screen this returns null.
            return view != null && view.IsValid() && !view.IsOwner() ? container : null;
        }

        /// <summary>Registers the viewer -> owner requests on every chest.</summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class ContainerAwakePatch
        {
            /// <summary>
            /// Runs for every chest whether or not On is set, so an owner still serves requests
            /// from viewers.
            /// </summary>
            private static void Postfix(Container __instance)
            {
                ZNetView view = ContainerView == null ? null : ContainerView(__instance);
                if (view == null || view.GetZDO() == null || __instance.GetInventory() == null)
                {
                    return;
                }
                Container container = __instance;
                // Each lambda captures this chest's own container and view, so one RPC name can be
                // shared by all chests and still reach the right inventory.
                view.Register<ZPackage>(TakeRpc, (sender, pkg) => OnTake(container, view, sender, pkg));
                view.Register<ZPackage>(PutRpc, (sender, pkg) => OnPut(container, view, sender, pkg));
                view.Register<ZPackage>(MoveRpc, (sender, pkg) => OnMove(container, view, sender, pkg));
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStartPatch
        {
            private static void Postfix()
            {
                // Give targets a peer rather than a chest, so its handler is registered once per
                // game on the routed RPC instance.
                ZRoutedRpc.instance?.Register<ZPackage>(GiveRpc, OnGive);
            }
        }

        /// <summary>
        /// Vanilla denies an open while the chest is in use. With this on, the owner keeps the chest,
        /// sends its ZDO to the opener and lets them open it.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        private static class RequestOpenPatch
        {
            /// <summary>
            /// Runs on the owner when another peer asks to open the chest.
            /// </summary>
            private static bool Prefix(Container __instance, long uid, long playerID, ZNetView ___m_nview)
            {
                // Vanilla handles every other case: feature off, not the owner, the owner itself
                // asking, chest not in use, a wagon in use, or no access for the requester.
                // Ownership is never handed over here.
                if (!On || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() || uid == ZNet.GetUID()
                    || !__instance.IsInUse() || (__instance.m_wagon != null && __instance.m_wagon.InUse())
                    || (ContainerAccess != null && !ContainerAccess(__instance, playerID)))
                {
                    return true;
                }
                // Pushes the current chest ZDO to the requester so they can load its contents
                // before the open reply arrives.
                ZDOMan.instance.ForceSendZDO(uid, ___m_nview.GetZDO().m_uid);
                // Answers with success and skips vanilla, which would refuse because the chest is
                // in use.
                ___m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
                return false;
            }
        }

        /// <summary>
        /// Vanilla closes the browser when the open chest is not owned locally; here a viewer keeps
        /// it open, and "stack all" goes through the owner.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class UpdateContainerPatch
        {
            /// <summary>
            /// Rewrites the IL of UpdateContainer while keeping its layout. Each call to
            /// Container.IsOwner and Container.StackAll is redirected to a static method that takes
            /// the Container as its first argument, so the value already on the stack fits.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var isOwner = AccessTools.Method(typeof(Container), "IsOwner");
                var stackAll = AccessTools.Method(typeof(Container), "StackAll");
                var canShow = AccessTools.Method(typeof(SharedChests), nameof(CanShow));
                var myStackAll = AccessTools.Method(typeof(SharedChests), nameof(StackAll));

                int swapped = 0;
                foreach (CodeInstruction code in instructions)
                {
                    if (code.Calls(isOwner))
                    {
                        // The opcode becomes Call because the target is static, while the original
                        // may have been a virtual call.
                        code.opcode = OpCodes.Call;
                        code.operand = canShow;
                        swapped++;
                    }
                    else if (code.Calls(stackAll))
                    {
                        code.opcode = OpCodes.Call;
                        code.operand = myStackAll;
                    }
                    yield return code;
                }
                // The check runs after the last instruction has been yielded, so a changed layout
                // still loads, and viewers just cannot keep the browser open.
                if (swapped == 0)
                {
                    Shared.Log.LogWarning("QUAVETO: InventoryGui.UpdateContainer layout changed; shared chests cannot be shown to viewers.");
                }
            }
        }

        /// <summary>An open chest that someone else owns: the browser stays open while its content changes.</summary>
        public static bool CanShow(Container container)
        {
            // Takes the place of IsOwner inside UpdateContainer, so returning true keeps the chest
            // browser open.
            if (container == null)
            {
                return false;
            }
            if (container.IsOwner())
            {
                return true;
            }
            ZNetView view = ContainerView == null ? null : ContainerView(container);
            if (!On || view == null || !view.IsValid())
            {
                return false;
            }
            // A ZDO revision that differs from the one last loaded means the owner changed the
            // contents, so the viewer reloads them. OnGive sets the stored revision to
            // uint.MaxValue to force this reload.
            if (LoadContainer != null && ContainerRevision != null && view.GetZDO().DataRevision != ContainerRevision(container))
            {
                LoadContainer(container);
            }
            return true;
        }

        /// <summary>"Stack all": while viewing another player's chest the owner applies it.</summary>
        public static void StackAll(Container container)
        {
            // Reached from the rewritten UpdateContainer. Only the chest this peer is viewing
            // without owning is routed through the owner; every other chest stacks locally.
            if (container != null && container == RemoteView())
            {
                StackToOwner(container);
                return;
            }
            container?.StackAll();
        }

        // ---- viewer -> owner operations ----------------------------------------------------

        private static readonly Vector2i NoSlot = new Vector2i(-1, -1);
        /// <summary>
        /// RPC names: Take, Put and Move are sent on the chest's ZNetView to its owner, and Give is
        /// a routed RPC back to one peer.
        /// </summary>
        private const string TakeRpc = "QUAVETO_ChestTake";
        private const string PutRpc = "QUAVETO_ChestPut";
        private const string MoveRpc = "QUAVETO_ChestMove";
        private const string GiveRpc = "QUAVETO_ChestGive";

        /// <summary>
        /// Localization entry added in Bind; its id is the token used in the center-screen messages
        /// below.
        /// </summary>
        internal static readonly (string id, string english, string russian)[] Texts =
        {
            ("msg_quaveto_chest_viewer", "Someone else has this chest open: take the item into your inventory first",
                "Ящик открыт другим игроком: сначала возьмите предмет в инвентарь"),
        };

        private static void CancelDrag()
        {
            if (InventoryGui.instance != null && SetupDragItem != null)
            {
                // Passing a null item ends the drag, so the item stays in its chest cell.
                SetupDragItem(InventoryGui.instance, null, null, 1);
            }
        }

        /// <summary>Quick-move between the player's inventory and someone else's chest: the owner applies it.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class SelectPatch
        {
            /// <summary>
            /// Handles click-to-move (Move) and Drop while a remote chest is open. Anything else,
            /// and any click during a drag, goes to vanilla.
            /// </summary>
            private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod,
                GameObject ___m_dragGo)
            {
                if (___m_dragGo != null || item == null || grid == null
                    || (mod != InventoryGrid.Modifier.Move && mod != InventoryGrid.Modifier.Drop))
                {
                    return true;
                }
                Container chest = RemoteView();
                Player player = Player.m_localPlayer;
                if (chest == null || player == null || player.IsTeleporting())
                {
                    return true;
                }
                Inventory remote = chest.GetInventory();
                if (grid.GetInventory() == remote)
                {
                    // Dropping an item straight from a chest the viewer does not own is refused
                    // with a message.
                    if (mod == InventoryGrid.Modifier.Drop)
                    {
                        player.Message(MessageHud.MessageType.Center, "$msg_quaveto_chest_viewer");
                        return false;
                    }
                    // Asks for the whole stack with no target cell; the owner returns it and
                    // OnGive places it wherever it fits.
                    RequestTake(chest, item, item.m_stack, NoSlot);
                }
                else if (mod == InventoryGrid.Modifier.Move && grid.GetInventory() == player.GetInventory())
                {
                    // Quest items never leave the player's inventory; returning false also blocks
                    // vanilla from moving them.
                    if (item.m_shared.m_questItem)
                    {
                        return false;
                    }
                    // RequestPut removes the stack from the local inventory right away; any part
                    // the owner refuses comes back through Give.
                    RequestPut(chest, new List<(ItemDrop.ItemData, int)> { (item, item.m_stack) }, NoSlot, stackOnly: false);
                }
                else
                {
                    return true;
                }
                // Plays the move effect as soon as the request is sent, before the owner confirms
                // anything.
                MoveEffect();
                return false;
            }
        }

        /// <summary>Right-click must not dig through the viewer's drag code into the remote inventory.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static class RightClickPatch
        {
            /// <summary>
            /// Blocks right-click on the remote chest grid and shows the viewer message;
            /// right-clicks elsewhere run as usual.
            /// </summary>
            private static bool Prefix(InventoryGrid grid)
            {
                Container chest = RemoteView();
                if (chest == null || grid == null || grid.GetInventory() != chest.GetInventory())
                {
                    return true;
                }
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_quaveto_chest_viewer");
                return false;
            }
        }

        /// <summary>Releasing a pulled item outside must not put it into someone else's chest slot; put it back first.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
        private static class DropOutsidePatch
        {
            /// <summary>
            /// Applies only while dragging an item pulled from the remote chest: the drag is
            /// canceled, so the item stays in the chest.
            /// </summary>
            private static bool Prefix(GameObject ___m_dragGo, Inventory ___m_dragInventory)
            {
                Container chest = RemoteView();
                if (chest == null || ___m_dragGo == null || ___m_dragInventory != chest.GetInventory())
                {
                    return true;
                }
                CancelDrag();
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_quaveto_chest_viewer");
                return false;
            }
        }

        /// <summary>Drag&drop between the player's inventory and the other player's chest: the owner applies the move.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        private static class GridDropPatch
        {
            /// <summary>
            /// Turns a drag between grids into an owner request; source and target inventory choose
            /// which request.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
                int amount, Vector2i pos, ref bool __result)
            {
                Container chest = RemoteView();
                Player player = Player.m_localPlayer;
                if (chest == null || item == null || player == null)
                {
                    return true;
                }
                Inventory remote = chest.GetInventory();
                Inventory target = __instance.GetInventory();
                Inventory local = player.GetInventory();
                // Example: dragging from chest cell (2,0) to chest cell (5,1) sends RequestMove
                // with pos (5,1). Chest to player sends a take into the player's cell pos, and
                // player to chest sends a put at the chest cell pos.
                if (fromInventory == remote && target == remote)
                {
                    RequestMove(chest, item, amount, pos);
                }
                else if (fromInventory == remote && target == local)
                {
                    RequestTake(chest, item, amount, pos);
                }
                else if (fromInventory == local && target == remote)
                {
                    RequestPut(chest, new List<(ItemDrop.ItemData, int)> { (item, amount) }, pos, stackOnly: false);
                }
                else
                {
                    return true;
                }
                // Tells the caller the drop was handled, so it does not fall back to other drop
                // handling.
                __result = true;
                return false;
            }
        }

        /// <summary>"Take all" while viewing another player's chest: the owner does it (best effort on fit).</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
        private static class TakeAllPatch
        {
            /// <summary>
            /// Clears any drag first so the dragged item is not left stranded, then asks the owner
            /// for everything that is predicted to fit.
            /// </summary>
            private static bool Prefix()
            {
                Container chest = RemoteView();
                if (chest == null || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
                {
                    return true;
                }
                CancelDrag();
                TakeAllFromOwner(chest);
                return false;
            }
        }

        /// <summary>"Stack all" while viewing another player's chest: the owner stacks there.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
        private static class StackAllPatch
        {
            /// <summary>
            /// The GUI button is also intercepted here, as well as the rewritten UpdateContainer
            /// path through StackAll.
            /// </summary>
            private static bool Prefix()
            {
                Container chest = RemoteView();
                if (chest == null || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
                {
                    return true;
                }
                CancelDrag();
                StackToOwner(chest);
                return false;
            }
        }

        private static void MoveEffect()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui != null)
            {
                gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            }
        }

        /// <summary>
        /// Packs items into a ZPackage by way of a throwaway 8-wide inventory and its own Save.
        /// This also changes each item's m_gridPos and clears its m_equipped.
        /// </summary>
        private static ZPackage WriteItems(List<ItemDrop.ItemData> items)
        {
            // Rows are the item count divided by 8, rounded up, with at least one. Example: 9
            // items give (9+7)/8 = 2 rows, with items at (0,0) through (7,0) and then (0,1).
            var tray = new Inventory("quaveto_transfer", null, 8, Math.Max(1, (items.Count + 7) / 8));
            List<ItemDrop.ItemData> stored = InventoryItems(tray);
            for (int i = 0; i < items.Count; i++)
            {
                items[i].m_gridPos = new Vector2i(i % 8, i / 8);
                items[i].m_equipped = false;
                // Added to the raw list so that equal items stay as separate entries rather than
                // merging.
                stored.Add(items[i]);
            }
            var pkg = new ZPackage();
            tray.Save(pkg);
            return pkg;
        }

        private static Inventory ReadItems(ZPackage pkg)
        {
            // The reading tray is 8x64, enough room for every cell WriteItems fills when it packs
            // up to 512 items.
            var tray = new Inventory("quaveto_transfer", null, 8, 64);
            tray.Load(pkg);
            return tray;
        }

        /// <summary>Payload: written by the first sender, read by the owner. hops bounces a stale request once.</summary>
        private static ZPackage Wrap(int hops, ZPackage payload)
        {
            // The hop count is written outside the payload, so forwarding can rewrap the same
            // payload with a new count.
            var pkg = new ZPackage();
            pkg.Write(hops);
            pkg.Write(payload);
            return pkg;
        }

        /// <summary>True when this peer owns the chest now; otherwise forwards to the owner (once) and returns false.</summary>
        private static bool Owner(ZNetView view, string rpc, int hops, ZPackage payload)
        {
            // Shared gate for Take and Move; OnPut keeps its own version because a refused put
            // must return the items it carries.
            if (view == null || !view.IsValid())
            {
                return false;
            }
            if (view.IsOwner())
            {
                return true;
            }
            // A request that reaches a non-owner (ownership changed in transit) is forwarded once
            // to the ZDO's owner, then dropped when hops is 1 or the ZDO has no owner. Takes and
            // moves only name cells, so dropping them loses no item.
            if (hops == 0 && view.GetZDO().GetOwner() != 0L)
            {
                // Rewinds the payload so the owner reads it from the first field.
                payload.SetPos(0);
                view.InvokeRPC(rpc, Wrap(1, payload));
            }
            return false;
        }

        /// <summary>
        /// Profile id sent with each request; the owner uses it for CheckAccess, and 0 is sent when
        /// there is no Game instance.
        /// </summary>
        private static long LocalPlayerId()
        {
            return Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        }

        /// <summary>
        /// Sends only a description of each item; nothing leaves the chest until the owner removes
        /// it and returns it through Give.
        /// </summary>
        private static void RequestTake(Container container, List<(ItemDrop.ItemData item, int amount)> entries, Vector2i target)
        {
            if (entries.Count == 0)
            {
                return;
            }
            var pkg = new ZPackage();
            pkg.Write(LocalPlayerId());
            pkg.Write(target.x);
            pkg.Write(target.y);
            pkg.Write(entries.Count);
            // Cell plus name, quality and variant let the owner reject an entry whose cell now
            // holds a different item.
            foreach ((ItemDrop.ItemData item, int amount) in entries)
            {
                pkg.Write(item.m_gridPos.x);
                pkg.Write(item.m_gridPos.y);
                pkg.Write(item.m_shared.m_name);
                pkg.Write(item.m_quality);
                pkg.Write(item.m_variant);
                // The amount is kept between 1 and the stack size; example: asking for 50 of a
                // stack of 20 sends 20.
                pkg.Write(Mathf.Clamp(amount, 1, item.m_stack));
            }
            // Wrapped with hops 0, marking the first send; Owner uses this to allow one forward.
            ContainerView(container).InvokeRPC(TakeRpc, Wrap(0, pkg));
        }

        private static void RequestTake(Container container, ItemDrop.ItemData item, int amount, Vector2i target)
        {
            RequestTake(container, new List<(ItemDrop.ItemData, int)> { (item, amount) }, target);
        }

        /// <summary>Returns the number of items actually sent. stackOnly = transfer only onto matching stacks.</summary>
        private static int RequestPut(Container container, List<(ItemDrop.ItemData item, int amount)> entries,
            Vector2i target, bool stackOnly)
        {
            // Unlike a take, a put carries the real items, so they are removed from the player
            // before the packet is sent.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return 0;
            }
            var clones = new List<ItemDrop.ItemData>();
            int count = 0;
            foreach ((ItemDrop.ItemData item, int amount) in entries)
            {
                Inventory inv = player.GetInventory();
                // Skips null items, items no longer in the inventory (duplicate entries included)
                // and quest items.
                if (item == null || !inv.ContainsItem(item) || item.m_shared.m_questItem)
                {
                    continue;
                }
                // Equipped items are unequipped first so nothing stays equipped after it leaves
                // the inventory.
                if (player.IsItemEquiped(item))
                {
                    player.UnequipItem(item, false);
                }
                // Example: amount 5 from a stack of 20 sends a clone of 5 and leaves 15. Amount 20
                // or more removes the item itself.
                int take = Mathf.Clamp(amount, 1, item.m_stack);
                ItemDrop.ItemData moved;
                if (take >= item.m_stack)
                {
                    inv.RemoveItem(item);
                    moved = item;
                }
                else
                {
                    moved = item.Clone();
                    moved.m_stack = take;
                    inv.RemoveItem(item, take);
                }
                clones.Add(moved);
                count += take;
            }
            if (clones.Count == 0)
            {
                return 0;
            }
            var pkg = new ZPackage();
            pkg.Write(LocalPlayerId());
            pkg.Write(target.x);
            pkg.Write(target.y);
            pkg.Write(stackOnly);
            pkg.Write(WriteItems(clones));
            // The return value counts the items sent, not the items the owner accepts; refused
            // ones come back later through Give.
            ContainerView(container).InvokeRPC(PutRpc, Wrap(0, pkg));
            return count;
        }

        /// <summary>
        /// Moves within the remote chest. Nothing is removed here, so a dropped request just leaves
        /// the chest as it was.
        /// </summary>
        private static void RequestMove(Container container, ItemDrop.ItemData item, int amount, Vector2i target)
        {
            var pkg = new ZPackage();
            pkg.Write(LocalPlayerId());
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(Mathf.Clamp(amount, 1, item.m_stack));
            pkg.Write(target.x);
            pkg.Write(target.y);
            ContainerView(container).InvokeRPC(MoveRpc, Wrap(0, pkg));
        }

        /// <summary>
        /// Best effort: the takes are applied on the owner later, so fit has to be predicted against
        /// a tray that starts like the player's inventory.
        /// </summary>
        private static void TakeAllFromOwner(Container container)
        {
            // The owner's result cannot be checked ahead of time, so fit is tried against a copy.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            Inventory inv = player.GetInventory();
            var pkg = new ZPackage();
            // A save and load round trip gives a separate copy of the player's inventory for the
            // fit test.
            inv.Save(pkg);
            var tray = new Inventory("quaveto_fit", null, inv.GetWidth(), inv.GetHeight());
            tray.Load(new ZPackage(pkg.GetArray()));

            var wanted = new List<(ItemDrop.ItemData, int)>();
            var items = new List<ItemDrop.ItemData>(container.GetInventory().GetAllItems());
            // Sorted by row and then column, so items earlier in the chest grid claim space in the
            // prediction first.
            items.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y
                ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
            foreach (ItemDrop.ItemData item in items)
            {
                ItemDrop.ItemData probe = item.Clone();
                // A clone is added so the chest's own items are never put into the tray; each item
                // that fits uses space for the items after it.
                if (tray.CanAddItem(probe) && tray.AddItem(probe))
                {
                    wanted.Add((item, item.m_stack));
                }
            }
            // When nothing fits, no RPC is sent and the vanilla "inventory full" message is shown
            // instead.
            if (wanted.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }
            RequestTake(container, wanted, NoSlot);
            MoveEffect();
        }

        /// <summary>Best effort: fills matching stacks on the owner later, may refuse near stack limits.</summary>
        private static void StackToOwner(Container container)
        {
            // Offers every unequipped, non-quest stack whose name already exists in the chest. The
            // owner checks stackOnly again against the chest as it is at that moment.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            Inventory remote = container.GetInventory();
            var wanted = new List<(ItemDrop.ItemData, int)>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!player.IsItemEquiped(item) && !item.m_shared.m_questItem && remote.ContainsItemByName(item.m_shared.m_name))
                {
                    wanted.Add((item, item.m_stack));
                }
            }
            // The count in the message is the number of items sent, so it can be higher than what
            // the owner keeps; refused items come back.
            int moved = RequestPut(container, wanted, NoSlot, stackOnly: true);
            player.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
            if (moved > 0)
            {
                MoveEffect();
            }
        }

        /// <summary>
        /// Runs on every peer that receives TakeRpc; only the current owner gets past Owner.
        /// </summary>
        private static void OnTake(Container container, ZNetView view, long sender, ZPackage pkg)
        {
            int hops = pkg.ReadInt();
            ZPackage payload = pkg.ReadPackage();
            if (!Owner(view, TakeRpc, hops, payload))
            {
                return;
            }
            long originPlayer = payload.ReadLong();
            var target = new Vector2i(payload.ReadInt(), payload.ReadInt());
            // Entries follow in the layout RequestTake writes: cell x, cell y, name, quality,
            // variant, amount.
            int count = payload.ReadInt();
            Inventory inv = container.GetInventory();
            bool access = ContainerAccess == null || ContainerAccess(container, originPlayer);
            var moved = new List<ItemDrop.ItemData>();
            for (int i = 0; i < count; i++)
            {
                int x = payload.ReadInt();
                int y = payload.ReadInt();
                string name = payload.ReadString();
                int quality = payload.ReadInt();
                int variant = payload.ReadInt();
                int amount = payload.ReadInt();
                // All six fields are read before any skip, so a rejected entry does not shift the
                // fields of the entries after it.
                ItemDrop.ItemData item = inv.GetItemAt(x, y);
                if (!access || item == null || item.m_shared.m_name != name || item.m_quality != quality || item.m_variant != variant)
                {
                    continue;
                }
                // The amount is limited to what is there now; a whole stack moves the item itself,
                // and a part moves a clone.
                int take = Mathf.Min(amount, item.m_stack);
                if (take <= 0)
                {
                    continue;
                }
                if (take >= item.m_stack)
                {
                    inv.RemoveItem(item);
                    moved.Add(item);
                }
                else
                {
                    ItemDrop.ItemData clone = item.Clone();
                    clone.m_stack = take;
                    inv.RemoveItem(item, take);
                    moved.Add(clone);
                }
            }
            if (moved.Count > 0)
            {
                // Removed items go back to the requesting peer with its target cell, through the
                // routed Give RPC.
                Give(sender, view.GetZDO().m_uid, target, moved);
            }
        }

        /// <summary>
        /// Keeps its own ownership gate instead of Owner: the items in a put have already left the
        /// viewer's inventory, so a put that cannot be applied must be returned, not dropped.
        /// </summary>
        private static void OnPut(Container container, ZNetView view, long sender, ZPackage pkg)
        {
            int hops = pkg.ReadInt();
            ZPackage payload = pkg.ReadPackage();
            if (view == null || !view.IsValid())
            {
                return;
            }
            if (!view.IsOwner())
            {
                // First arrival at a non-owner that knows an owner: pass it on once. The payload
                // has not been read yet, so it is sent unchanged.
                if (hops == 0 && view.GetZDO().GetOwner() != 0L)
                {
                    view.InvokeRPC(PutRpc, Wrap(1, payload));
                }
                else
                {
                    // Skips player id, cell x, cell y and stackOnly, so the next read is the item
                    // package, which goes back to the sender.
                    payload.ReadLong();
                    payload.ReadInt();
                    payload.ReadInt();
                    payload.ReadBool();
                    Give(sender, view.GetZDO().m_uid, NoSlot, new List<ItemDrop.ItemData>(ReadItems(payload.ReadPackage()).GetAllItems()));
                }
                return;
            }
            long originPlayer = payload.ReadLong();
            var target = new Vector2i(payload.ReadInt(), payload.ReadInt());
            bool stackOnly = payload.ReadBool();
            Inventory tray = ReadItems(payload.ReadPackage());
            Inventory remote = container.GetInventory();
            bool access = ContainerAccess == null || ContainerAccess(container, originPlayer);
            var refused = new List<ItemDrop.ItemData>();
            bool first = true;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(tray.GetAllItems()))
            {
                // With no access, or in stack-only mode with no item of that name in the chest,
                // the item is refused as a whole.
                if (!access || (stackOnly && !remote.ContainsItemByName(item.m_shared.m_name)))
                {
                    refused.Add(item);
                    continue;
                }
                // Only the first accepted item goes to the requested cell, and only for a normal
                // put; example: a drop on cell (3,2) tries (3,2) first.
                if (first && !stackOnly && target.x >= 0 && target.y >= 0)
                {
                    remote.MoveItemToThis(tray, item, item.m_stack, target.x, target.y);
                }
                first = false;
                // A stack of 0 or less after the move counts as fully placed. Otherwise AddItem
                // places the rest, and if the chest cannot take it the item is refused.
                if (item.m_stack <= 0 || !remote.AddItem(item))
                {
                    // chest full: the remainder goes back to the sender
                    if (item.m_stack > 0)
                    {
                        refused.Add(item);
                    }
                }
            }
            if (refused.Count > 0)
            {
                Give(sender, view.GetZDO().m_uid, NoSlot, refused);
            }
        }

        /// <summary>
        /// The same forwarding and field-by-field identity check as OnTake, for one item moved
        /// within the chest.
        /// </summary>
        private static void OnMove(Container container, ZNetView view, long sender, ZPackage pkg)
        {
            int hops = pkg.ReadInt();
            ZPackage payload = pkg.ReadPackage();
            if (!Owner(view, MoveRpc, hops, payload))
            {
                return;
            }
            long originPlayer = payload.ReadLong();
            int xSrc = payload.ReadInt();
            int ySrc = payload.ReadInt();
            string name = payload.ReadString();
            int quality = payload.ReadInt();
            int variant = payload.ReadInt();
            int amount = payload.ReadInt();
            int xDst = payload.ReadInt();
            int yDst = payload.ReadInt();
            Inventory inv = container.GetInventory();
            ItemDrop.ItemData item = inv.GetItemAt(xSrc, ySrc);
            // Rejects requests without access, an item that no longer matches, and a target
            // outside the grid, such as x equal to the width.
            if ((ContainerAccess != null && !ContainerAccess(container, originPlayer))
                || item == null || item.m_shared.m_name != name || item.m_quality != quality || item.m_variant != variant
                || xDst < 0 || yDst < 0 || xDst >= inv.GetWidth() || yDst >= inv.GetHeight())
            {
                return;
            }
            ItemDrop.ItemData target = inv.GetItemAt(xDst, yDst);
            // Dropping an item onto its own cell changes nothing.
            if (target == item)
            {
                return;
            }
            // A whole stack dropped on a different item, on a quality item of another quality, or
            // on an unstackable item swaps the two cells. Partial amounts fall through to
            // MoveItemToThis.
            if (target != null && amount >= item.m_stack
                && (target.m_shared.m_name != item.m_shared.m_name
                    || (item.m_shared.m_maxQuality > 1 && target.m_quality != item.m_quality)
                    || target.m_shared.m_maxStackSize == 1))
            {
                // destination is unusable: a whole-item move swaps cells
                Vector2i p = item.m_gridPos;
                item.m_gridPos = target.m_gridPos;
                target.m_gridPos = p;
                InventoryChanged?.Invoke(inv, false, false);
                return;
            }
            // Same-inventory MoveItemToThis handles empty cells, merges into a matching stack, and
            // splits.
            inv.MoveItemToThis(inv, item, amount, xDst, yDst);
        }

        /// <summary>
        /// Sends the chest id, so the receiver can force a refresh of its view, plus an optional
        /// target cell and the items packed by WriteItems.
        /// </summary>
        private static void Give(long target, ZDOID chest, Vector2i slot, List<ItemDrop.ItemData> items)
        {
            var pkg = new ZPackage();
            pkg.Write(chest);
            pkg.Write(slot.x);
            pkg.Write(slot.y);
            pkg.Write(WriteItems(items));
            // Routed by peer id: sender is the peer that sent the chest RPC, and Give goes back to
            // it alone.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, GiveRpc, pkg);
        }

        /// <summary>Items coming back from the chest owner: taken items or a refused put.</summary>
        private static void OnGive(long sender, ZPackage pkg)
        {
            // Fields are read in the order Give writes them: chest id, slot x, slot y, then the
            // item package.
            ZDOID chest = pkg.ReadZDOID();
            var slot = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            Inventory items = ReadItems(pkg.ReadPackage());
            GameObject chestObj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(chest) : null;
            Container source = chestObj != null ? chestObj.GetComponentInChildren<Container>() : null;
            if (source != null && ContainerRevision != null)
            {
                // uint.MaxValue cannot equal the stored revision, so the next CanShow reloads the
                // chest and the viewer sees the removal at once.
                ContainerRevision(source) = uint.MaxValue;
            }
            Player player = Player.m_localPlayer;
            // Items that cannot be placed fall at the player's position, else at the chest, else
            // at the world origin, so nothing disappears.
            Vector3 drop = player != null ? player.transform.position + Vector3.up
                : chestObj != null ? chestObj.transform.position + Vector3.up : Vector3.zero;
            Inventory inv = player != null ? player.GetInventory() : null;
            bool first = true;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(items.GetAllItems()))
            {
                bool added = false;
                if (inv != null)
                {
                    // Only the first item is aimed at the requested cell, as in OnPut; later items
                    // go wherever AddItem finds space.
                    if (first && slot.x >= 0 && slot.y >= 0)
                    {
                        inv.MoveItemToThis(items, item, item.m_stack, slot.x, slot.y);
                    }
                    // With no local player, inv is null and every item is dropped.
                    added = item.m_stack <= 0 || inv.AddItem(item);
                }
                first = false;
                if (!added && item.m_stack > 0)
                {
                    // Leftovers are dropped as world items instead of being lost.
                    ItemDrop.DropItem(item, item.m_stack, drop, Quaternion.identity);
                }
            }
            MoveEffect();
        }
    }
}

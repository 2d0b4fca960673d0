using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [SharedChests]: what a player takes from or puts into a chest another player has open is moved by the chest's keeper, once.
    [Collection("mod")]
    public class SharedChestsTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();
        private readonly List<GameObject> _made = new List<GameObject>();

        public SharedChestsTests() => Started.Ensure();

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        // An item of the game, in stacks of 50; the undo takes it out of the player's inventory.
        private string Item(string name)
        {
            var shared = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
            int kept = shared.m_maxStackSize;
            shared.m_maxStackSize = 50;
            _undo.Add(() => shared.m_maxStackSize = kept);
            _undo.Add(() => Player.m_localPlayer.GetInventory().RemoveItem(shared.m_name, 100));
            return shared.m_name;
        }

        [Fact]
        public void ATakeAndAPutIntoChosenSlotsMoveTheirAmountOnce()
        {
            string wood = Item("Wood"), stone = Item("Stone");
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"));
            _made.Add(go);
            var chest = go.GetComponent<Container>();
            var box = chest.GetInventory();
            box.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 10);
            var bag = Player.m_localPlayer.GetInventory();
            bag.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 5);
            var slot = new Vector2i(bag.GetWidth() - 1, bag.GetHeight() - 1);
            Assert.Null(bag.GetItemAt(slot.x, slot.y));

            // The requests the player's drags send; this machine keeps the chest and its answer comes back here.
            AccessTools.Method(typeof(SharedChests), "RequestTake", new[] { typeof(Container), typeof(ItemDrop.ItemData), typeof(int), typeof(Vector2i) })
                .Invoke(null, new object[] { chest, box.GetItemAt(0, 0), 4, slot });
            var stones = bag.GetAllItems().Find(item => item.m_shared.m_name == stone);
            AccessTools.Method(typeof(SharedChests), "RequestPut")
                .Invoke(null, new object[] { chest, new List<(ItemDrop.ItemData, int)> { (stones, 5) }, new Vector2i(2, 1), false });

            Assert.Equal((4, 4, 6), (bag.CountItems(wood), bag.GetItemAt(slot.x, slot.y)?.m_stack ?? 0, box.CountItems(wood)));
            Assert.Equal(new[] { (stone, 5, 2, 1) }, box.GetAllItems().Where(item => item.m_shared.m_name != wood)
                .Select(item => (item.m_shared.m_name, item.m_stack, item.m_gridPos.x, item.m_gridPos.y)));
            Assert.Equal(0, bag.CountItems(stone));
        }

        [Fact]
        public void AChestAnotherPlayerKeepsStaysOpenAndShowsWhatTheyPutIn()
        {
            string wood = Item("Wood");
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), Player.m_localPlayer.transform.position + Vector3.forward, Quaternion.identity);
            _made.Add(go);
            var chest = go.GetComponent<Container>();
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            // Another player opened it first and keeps it; this player opens it too.
            zdo.SetOwner(2L);
            _undo.Add(() => InventoryGui.instance.Hide());
            Assert.True(Player.m_localPlayer.Interact(go, false, false));
            Host.World.Step();

            // The keeper puts ten wood in: the chest's items come with its data.
            var kept = new Inventory("keeper", null, chest.m_width, chest.m_height);
            kept.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 10);
            var pkg = new ZPackage();
            kept.Save(pkg);
            zdo.Set(ZDOVars.s_items, pkg.GetArray());
            Host.World.Step();
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(10, InventoryGui.instance.m_containerGrid.GetInventory().CountItems(wood));
        }
    }
}

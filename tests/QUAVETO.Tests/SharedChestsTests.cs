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
            var item = TestWorld.Vanilla(_undo, name, typeof(ItemDrop)).GetComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            item.m_itemData.m_shared.m_maxStackSize = 50;
            _undo.Add(() => Player.m_localPlayer.GetInventory().RemoveItem(item.m_itemData.m_shared.m_name, 100));
            return item.m_itemData.m_shared.m_name;
        }

        [Fact]
        public void ATakeAndAPutIntoChosenSlotsMoveTheirAmountOnce()
        {
            string wood = Item("QuavetoTestWood"), stone = Item("QuavetoTestStone");
            var go = new GameObject("piece_chest_wood");
            _made.Add(go);
            go.AddComponent<ZNetView>();
            var chest = go.AddComponent<Container>();
            var box = chest.GetInventory();
            box.AddItem(ObjectDB.instance.GetItemPrefab("QuavetoTestWood"), 10);
            var bag = Player.m_localPlayer.GetInventory();
            bag.AddItem(ObjectDB.instance.GetItemPrefab("QuavetoTestStone"), 5);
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
    }
}

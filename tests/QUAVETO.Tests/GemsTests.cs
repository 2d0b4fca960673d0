/*
 * Drives the inventory GUI as a player would, dragging a gem item onto a carried chest piece while
 * an upgrader crafting station is set. It checks that the gem's id goes into the chest's custom
 * data under Gems.Key, that one gem leaves the stack, and that the chest's armor rises by
 * NottArmorPercent. Added items go to _items and objects to _made. Dispose clears the station and
 * the drag, takes the items back out of the inventory, destroys the objects through ZNetScene, and
 * steps the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Gems of the Aesir dropped onto gear at the Forge of Potential, and what a set gem gives.
    [Collection("mod")]
    public class GemsTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

        public GemsTests() => Started.Ensure();

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            // Clearing the station and the dragged item keeps the next test from starting at an
            // open forge or holding a gem.
            player.SetCraftingStation(null);
            InventoryGui.instance.SetupDragItem(null, null, 0);
            foreach (var item in _items) player.GetInventory().RemoveItem(item);
            foreach (var go in _made) ZNetScene.instance.Destroy(go);
            Host.World.Step();
        }

        /// <summary>
        /// Every setting these tests change is in the "Gems" section.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string key) => TestWorld.Setting<T>("Gems", key);

        // A gem the start made.
        private static Gems.Gem Gem(string id) => Gems.Find(id);

        /// <summary>
        /// Puts the item in the player's inventory and records it so Dispose takes it back out.
        /// </summary>
        private ItemDrop.ItemData Carried(ItemDrop.ItemData item)
        {
            Player.m_localPlayer.GetInventory().AddItem(item);
            _items.Add(item);
            return item;
        }

        // The gem dragged onto the item in the player's inventory, at the Forge of Potential.
        private void Drop(ItemDrop.ItemData gem, ItemDrop.ItemData onto)
        {
            var gui = InventoryGui.instance;
            gui.m_dragGo = new GameObject("drag");
            // The drag object joins _made so Dispose destroys it.
            _made.Add(gui.m_dragGo);
            gui.m_dragItem = gem;
            gui.m_dragInventory = Player.m_localPlayer.GetInventory();
            // The player's grid is found under the GUI by its child name "PlayerGrid".
            var grid = gui.transform.Find("PlayerGrid").GetComponent<InventoryGrid>();
            gui.OnSelectedItem(grid, onto, onto.m_gridPos, InventoryGrid.Modifier.Move);
        }

        [Fact]
        public void AGemSetAtTheForgeGoesIntoTheItemAndRaisesItsArmor()
        {
            var nott = Gem("nott");
            var sockets = Setting<string>("SocketsByLevel");
            var armor = Setting<float>("NottArmorPercent");
            var kept = (sockets.Value, armor.Value);
            // "1:1" gives one socket at level 1.
            sockets.Value = "1:1";
            armor.Value = 50f;
            try
            {
                // The game's forge prefab is instantiated and flagged as an upgrader, the kind of
                // station the drop is tested at.
                var forge = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("forge")).GetComponent<CraftingStation>();
                _made.Add(forge.gameObject);
                forge.m_upgrader = true;
                Player.m_localPlayer.SetCraftingStation(forge);
                var chest = new ItemDrop.ItemData();
                chest.m_shared.m_name = "$item_gemchest";
                chest.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
                chest.m_shared.m_armor = 20f;
                Carried(chest);
                // A clone of the gem prefab's item data with a stack of two, so one is spent and
                // one is left.
                var gems = nott.Item.GetComponent<ItemDrop>().m_itemData.Clone();
                gems.m_stack = 2;
                Carried(gems);

                Drop(gems, chest);
                Assert.Equal("nott", chest.m_customData[Gems.Key]);
                Assert.Equal(1, gems.m_stack);
                // The chest's 20 armor raised by 50 percent is 30.
                Assert.Equal(30f, chest.GetArmor());

                // One socket at level 1: another armor gem stays where it was.
                var skadi = Carried(Gem("skadi").Item.GetComponent<ItemDrop>().m_itemData.Clone());
                Drop(skadi, chest);
                Assert.Equal("nott", chest.m_customData[Gems.Key]);
                // The refused gem is still in the inventory.
                Assert.Contains(skadi, Player.m_localPlayer.GetInventory().GetAllItems());
            }
            finally
            {
                (sockets.Value, armor.Value) = kept;
            }
        }
    }
}

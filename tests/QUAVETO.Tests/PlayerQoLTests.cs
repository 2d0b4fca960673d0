/*
 * Checks the player conveniences one by one against their settings. Each test reads a setting
 * through TestWorld.Setting, keeps its value, changes it, drives the game through a direct call or
 * a world step, and restores the value in finally. Players, items and GUI state are shared across
 * the collection, so each test also takes away whatever it added.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The player's conveniences: carry weight and pickup range, food that keeps its strength, hands kept while swimming, floating drops, a key that destroys a dragged item.
    [Collection("mod")]
    public class PlayerQoLTests
    {
        public PlayerQoLTests() => Started.Ensure();

        /// <summary>
        /// Sets the private water and ground flags directly, so swimming can be turned on and off
        /// without real water. The two flags are always set to opposite values.
        /// </summary>
        private static void Swimming(Player player, bool swimming)
        {
            Traverse.Create(player).Field("m_inWater").SetValue(swimming);
            Traverse.Create(player).Field("m_onGround").SetValue(!swimming);
        }

        [Fact]
        public void CarryWeightAndPickupRangeFollowTheSettings()
        {
            // These are live config entries: the assertions read the player's fields right after
            // the values are assigned, without a world step.
            var carry = TestWorld.Setting<float>("Player", "CarryWeight");
            var range = TestWorld.Setting<float>("Player", "AutoPickupRange");
            var kept = (carry.Value, range.Value);
            try
            {
                carry.Value = 777f;
                range.Value = 4.5f;
                Assert.Equal(777f, Player.m_localPlayer.m_maxCarryWeight);
                Assert.Equal(4.5f, Player.m_localPlayer.m_autoPickupRange);
            }
            finally
            {
                (carry.Value, range.Value) = kept;
            }
        }

        [Fact]
        public void FoodKeepsItsStrengthUntilItRunsOut()
        {
            var setting = TestWorld.Setting<bool>("Food", "NoDegradation");
            var kept = setting.Value;
            var player = Player.m_localPlayer;
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = "$item_qolfood";
            item.m_shared.m_food = 50f;
            item.m_shared.m_foodBurnTime = 1000f;
            try
            {
                // Eating creates the food entry that the mod is expected to keep at full strength.
                player.EatFood(item);
                var food = player.GetFoods().Single(f => f.m_item == item);
                setting.Value = true;
                // A tenth of the 1000 s burn time remains, so without the setting the food's
                // strength would have dropped.
                food.m_time = 100f;
                Host.World.Step();
                // Checked to two decimal places: the food keeps all of its 50 health while the
                // setting is on.
                Assert.Equal(50f, food.m_health, 2);
                setting.Value = false;
                Host.World.Step();
                // With the setting off, the next step lets the remaining time set the strength,
                // which falls below 10.
                Assert.True(food.m_health < 10f);
            }
            finally
            {
                setting.Value = kept;
                // The food list is edited directly, and a step then lets the player's stats follow
                // the change.
                player.GetFoods().RemoveAll(f => f.m_item == item);
                Host.World.Step();
            }
        }

        [Fact]
        public void SwimmingKeepsTheWeaponInHand()
        {
            var setting = TestWorld.Setting<bool>("Player", "KeepEquipmentWhileSwimming");
            var kept = setting.Value;
            var player = Player.m_localPlayer;
            var sword = new ItemDrop.ItemData();
            sword.m_shared.m_name = "$item_qolsword";
            sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            player.GetInventory().AddItem(sword);
            try
            {
                setting.Value = true;
                player.EquipItem(sword);
                Swimming(player, true);
                // While swimming with the setting on, the hands are not hidden and the sword stays
                // in the right hand.
                Assert.False(player.HideHandItems());
                Assert.Equal(sword, player.RightItem);
                // Once the player is back on the ground, HideHandItems reports true and the right
                // hand is empty.
                Swimming(player, false);
                Assert.True(player.HideHandItems());
                Assert.Null(player.RightItem);
            }
            finally
            {
                // Clears the swimming flags first, so unequipping in the next lines runs under
                // normal ground state.
                Swimming(player, false);
                setting.Value = kept;
                player.UnequipItem(sword);
                player.GetInventory().RemoveItem(sword);
            }
        }

        [Fact]
        public void TheDeleteKeyDestroysTheDraggedAmount()
        {
            var inventory = Player.m_localPlayer.GetInventory();
            var item = new ItemDrop.ItemData { m_stack = 5 };
            item.m_shared.m_name = "$item_resin";
            inventory.AddItem(item);
            var gui = InventoryGui.instance;
            // Starts a drag of 2 from the stack of 5, as if the mouse had split the stack.
            gui.SetupDragItem(item, inventory, 2);
            try
            {
                // Two of the five picked up with the mouse, and the key pressed in that frame.
                Input.Press(TestWorld.Setting<KeyCode>("Player", "DeleteItemKey").Value);
                Host.World.Step();
                // Called by hand after the step, so the drag is updated while the key is still
                // down; 5 minus the 2 dragged leaves 3.
                gui.UpdateItemDrag();
                Assert.Equal(3, item.m_stack);
                Assert.Null(gui.m_dragItem);
            }
            finally
            {
                Input.Release(TestWorld.Setting<KeyCode>("Player", "DeleteItemKey").Value);
                // Removed straight from the item list, because the item was never spawned into the
                // world.
                inventory.GetAllItems().Remove(item);
                gui.SetupDragItem(null, null, 0);
            }
        }

        [Fact]
        public void DroppedItemsFloatLikeWood()
        {
            var setting = TestWorld.Setting<bool>("DroppedItems", "FloatOnWater");
            var kept = setting.Value;
            var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<Floating>();
            var resin = ObjectDB.instance.GetItemPrefab("Resin");
            // Declared outside try, so finally can reach whichever instances were created.
            GameObject sunk = null, floats = null;
            try
            {
                // The setting is read when each instance is created: the first copy is made with
                // it off, the second with it on.
                setting.Value = false;
                sunk = UnityEngine.Object.Instantiate(resin);
                setting.Value = true;
                floats = UnityEngine.Object.Instantiate(resin);
                Assert.Null(sunk.GetComponent<Floating>());
                // The floating copy takes its force from the Wood prefab's Floating component.
                Assert.Equal(wood.m_force, floats.GetComponent<Floating>().m_force);
            }
            finally
            {
                setting.Value = kept;
                ZNetScene.instance.Destroy(sunk);
                ZNetScene.instance.Destroy(floats);
            }
        }

        [Fact]
        public void TheStartSkipsTheLogosAndTheIntro()
        {
            var setting = TestWorld.Setting<bool>("Player", "SkipStartupIntro");
            var kept = setting.Value;
            var go = new GameObject("StartScene");
            // The object stays inactive while its components are added and flagged, so their
            // startup code runs only on activation, after the setting has been turned on.
            go.SetActive(false);
            var loader = go.AddComponent<SceneLoader>();
            loader._showLogos = true;
            var intro = go.AddComponent<CinematicsManager>();
            intro.m_introOnStartup = true;
            try
            {
                setting.Value = true;
                go.SetActive(true);
                Host.World.Step();
                Assert.False(loader._showLogos);
                Assert.False(intro.m_introOnStartup);
            }
            finally
            {
                setting.Value = kept;
                UnityEngine.Object.Destroy(go);
            }
        }
    }
}

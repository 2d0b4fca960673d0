/*
 * Builds bare smelters and spawns bushes, then gives the player separate item stacks. It compares
 * one use without the bulk key against one use with it held, either as the gamepad's alternative
 * button or as the configured keyboard key. After a key is pressed the world is stepped, so the
 * press is seen before the action. Given items are tracked so Dispose can remove exactly those,
 * and it also resets the gamepad state and destroys the made objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The bulk key held while adding ore or fuel fills a smelter with all the fitting items carried, up to its room; held while picking
    // a bush, it picks the bushes of its kind around it.
    [Collection("mod")]
    public class BulkActionsTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<ItemDrop.ItemData> _given = new List<ItemDrop.ItemData>();

        public BulkActionsTests() => Started.Ensure();

        public void Dispose()
        {
            // The gamepad flag and held button are reset here because the first test sets them
            // outside a finally.
            ZInput.m_gamepadActive = false;
            ZInput.m_heldButtons.Remove("JoyAltKeys");
            // Only the items this test gave are removed, so other carried items stay.
            Player.m_localPlayer.GetInventory().GetAllItems().RemoveAll(i => _given.Contains(i));
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        // A stack of ore in the player's inventory.
        private ItemDrop.ItemData Carry(ItemDrop ore, int stack)
        {
            var item = ore.m_itemData.Clone();
            // The drop prefab is set so Carried can recognize the stack by its prefab.
            item.m_dropPrefab = ore.gameObject;
            item.m_stack = stack;
            Player.m_localPlayer.GetInventory().AddItem(item);
            _given.Add(item);
            return item;
        }

        /// <summary>
        /// Sums every carried stack whose drop prefab is this item, however many stacks there are.
        /// </summary>
        private static int Carried(GameObject ore) =>
            Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab == ore).Sum(i => i.m_stack);

        [Fact]
        public void HoldingTheBulkKeyFillsTheSmelterWithAllTheOreItHasRoomFor()
        {
            var ore = ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>();
            var go = Made(new GameObject("smelter"));
            go.AddComponent<ZNetView>();
            var smelter = go.AddComponent<Smelter>();
            // Room for 10 ore against 13 carried, in stacks of 6 and 7.
            smelter.m_maxOre = 10;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore });
            var first = Carry(ore, 6);
            Carry(ore, 7);
            var zdo = go.GetComponent<ZNetView>().GetZDO();

            // Without the key, one ore a use, as the game does.
            Assert.True(smelter.OnAddOre(Player.m_localPlayer, first));
            // queued counts the ore in the smelter; one use added one.
            Assert.Equal(1, zdo.GetInt("queued", 0));

            // On a gamepad the alternative-action button is the bulk key.
            ZInput.m_gamepadActive = true;
            ZInput.m_heldButtons.Add("JoyAltKeys");
            Assert.True(smelter.OnAddOre(Player.m_localPlayer, first));
            // With the button held the smelter fills to 10: one ore was already in, so nine more
            // come from the 12 left, leaving 3 carried.
            Assert.Equal(10, zdo.GetInt("queued", 0));
            Assert.Equal(3, Carried(ore.gameObject));
        }

        [Fact]
        public void HoldingTheBulkKeyFillsTheFuelUpToTheSmeltersRoom()
        {
            var coal = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>();
            var go = Made(new GameObject("smelter"));
            go.AddComponent<ZNetView>();
            var smelter = go.AddComponent<Smelter>();
            smelter.m_maxFuel = 10;
            smelter.m_fuelItem = coal;
            var first = Carry(coal, 6);
            Carry(coal, 7);
            var key = TestWorld.Setting<KeyCode>("BulkActions", "Key").Value;
            var zdo = go.GetComponent<ZNetView>().GetZDO();

            Assert.True(smelter.OnAddFuel(Player.m_localPlayer, first));
            // The fuel is held as a float on the ZDO; one use adds one.
            Assert.Equal(1f, zdo.GetFloat(ZDOVars.s_fuel, 0f));

            // The bulk key held down on the keyboard while adding fuel.
            Input.Press(key);
            Host.World.Step();
            try
            {
                Assert.True(smelter.OnAddFuel(Player.m_localPlayer, first));
            }
            finally
            {
                Input.Release(key);
            }
            // Filled to 10 by nine more from the two stacks, which leaves 3 carried.
            Assert.Equal(10f, zdo.GetFloat(ZDOVars.s_fuel, 0f));
            Assert.Equal(3, Carried(coal.gameObject));
        }

        // A bush of this kind standing at this spot, far from the player.
        private Pickable Bush(string kind, float east)
        {
            // The bushes stand on one line east of a fixed spot, so their distances from the used
            // bush are exact: 4 for the near raspberry, 2 for the blueberry and 30 for the far
            // one.
            var go = Made(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(kind), new Vector3(-5000f + east, 40f, 5000f), Quaternion.identity));
            return go.GetComponent<Pickable>();
        }

        /// <summary>
        /// A bush counts as picked when the picked flag is set on its ZDO.
        /// </summary>
        private static bool Picked(Pickable bush) => bush.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_picked);

        [Fact]
        public void PickingABushWithTheBulkKeyPicksTheBushesOfItsKindAround()
        {
            var used = Bush("RaspberryBush", 0f);
            var near = Bush("RaspberryBush", 4f);
            var other = Bush("BlueberryBush", 2f);
            var far = Bush("RaspberryBush", 30f);
            var key = TestWorld.Setting<KeyCode>("BulkActions", "Key").Value;

            Input.Press(key);
            Host.World.Step();
            try
            {
                Assert.True(Player.m_localPlayer.Interact(used.gameObject, false, false));
            }
            finally
            {
                Input.Release(key);
            }
            // The picked berries are taken out of the inventory so they are not left for later
            // tests.
            Player.m_localPlayer.GetInventory().RemoveItem(used.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 10);
            Assert.True(Picked(used));
            // The raspberry 4 units away is picked, the blueberry 2 units away is not because it
            // is another kind, and the raspberry 30 units away is beyond reach.
            Assert.True(Picked(near));
            Assert.False(Picked(other));
            Assert.False(Picked(far));
        }
    }
}

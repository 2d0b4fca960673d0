/*
 * Builds a smelter that burns test coal and takes test ore as its only input, and places three
 * player-built chests around it. After letting the world run, it reads the smelter's network data
 * and the chests' contents. Only the public chest within range should give anything. The two item
 * prefabs are made in the constructor, and Dispose undoes the settings before destroying
 * everything made.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [AutoSupply]: smelters are filled with fuel and ore from the public chests in range, up to their room.
    [Collection("mod")]
    public class AutoSupplyTests : IDisposable
    {
        private static readonly Vector3 Far = new Vector3(-7700f, 40f, 300f);
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();
        private readonly ItemDrop _coal;
        private readonly ItemDrop _ore;

        public AutoSupplyTests()
        {
            Started.Ensure();
            _coal = Item("QuavetoTestCoal");
            _ore = Item("QuavetoTestOre");
        }

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        private ItemDrop Item(string name)
        {
            // A bare item prefab whose name token is derived from the object name and which stacks
            // up to 100.
            var drop = Made(new GameObject(name)).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = 100;
            return drop;
        }

        private void Set(string key, object value) => _undo.Add(TestWorld.Set("AutoSupply", key, value));

        // A chest a player built this far from the smelter, holding these items.
        private Inventory Chest(float metres, Container.PrivacySetting privacy, params (ItemDrop Item, int Stack)[] items)
        {
            var go = Made(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), Far + new Vector3(metres, 0f, 0f), Quaternion.identity));
            // The chest's data gets a non-zero creator id.
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 1L);
            var chest = go.GetComponent<Container>();
            chest.m_privacy = privacy;
            foreach (var (item, stack) in items)
            {
                var data = item.m_itemData.Clone();
                // Each stack is a clone that points back at the test prefab, so counting by the
                // shared name token finds it.
                data.m_dropPrefab = item.gameObject;
                data.m_stack = stack;
                chest.GetInventory().AddItem(data);
            }
            return chest.GetInventory();
        }

        private int Count(Inventory inventory, ItemDrop item) => inventory.CountItems(item.m_itemData.m_shared.m_name, -1, false);

        [Fact]
        public void SmeltersTakeFuelAndOreUpToTheirRoomFromPublicChestsInRange()
        {
            Set("IntervalSeconds", 0.5f);
            Set("RangeMeters", 20f);
            var go = Made(new GameObject("smelter"));
            go.transform.position = Far;
            var zdo = go.AddComponent<ZNetView>().GetZDO();
            var smelter = go.AddComponent<Smelter>();
            smelter.m_fuelItem = _coal;
            smelter.m_maxFuel = 10;
            smelter.m_maxOre = 5;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = _ore });
            // The smelter starts with 4 of its 10 fuel, so it has room for 6 coal.
            zdo.Set(ZDOVars.s_fuel, 4f);
            var near = Chest(5f, Container.PrivacySetting.Public, (_coal, 20), (_ore, 3));
            var far = Chest(40f, Container.PrivacySetting.Public, (_ore, 10));
            var locked = Chest(5f, Container.PrivacySetting.Private, (_ore, 10));

            // 40 steps give the 0.5 s supply pass time to run.
            Host.World.Step(40);
            Assert.Equal(10f, zdo.GetFloat(ZDOVars.s_fuel, 0f));
            // All 3 ore from the near chest are queued. Room for 5 would allow more, but the only
            // other ore is out of range or private.
            Assert.Equal(3, zdo.GetInt("queued", 0));
            // 20 coal less the 6 taken leaves 14.
            Assert.Equal((14, 0), (Count(near, _coal), Count(near, _ore)));
            // The chest 40 m out lies beyond the 20 m range, and the private chest is skipped
            // though near, so both keep their 10.
            Assert.Equal((10, 10), (Count(far, _ore), Count(locked, _ore)));
        }
    }
}

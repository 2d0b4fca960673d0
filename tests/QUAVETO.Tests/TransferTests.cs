/*
 * Checks Transfer.Fill on a smelter at a remote spot. Test items are registered as scene prefabs,
 * and a wooden chest is spawned as the source. Filling coal and ore from the chest must leave the
 * smelter at its fuel cap, with the rest back in the chest. Dispose unregisters the test prefabs
 * from both of the scene's lookups and destroys every object made.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The chest logistics' fill request: a smelter takes what it has room for and what it refuses goes back to the chest it came from.
    [Collection("mod")]
    public class TransferTests : IDisposable
    {
        /// <summary>
        /// All the test's objects are placed at this one far spot, the smelter 3 m from the chest.
        /// </summary>
        private static readonly Vector3 Far = new Vector3(7700f, 40f, 300f);
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<GameObject> _prefabs = new List<GameObject>();

        public TransferTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var prefab in _prefabs)
            {
                ZNetScene.instance.m_prefabs.Remove(prefab);
                // The named lookup is keyed by the stable hash of the prefab name, so the entry is
                // removed by that hash.
                ZNetScene.instance.m_namedPrefabs.Remove(prefab.name.GetStableHashCode());
            }
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        // An item of the game the scene knows by its prefab name.
        private ItemDrop Item(string name)
        {
            var go = Made(new GameObject(name));
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            ZNetScene.instance.m_prefabs.Add(go);
            _prefabs.Add(go);
            return drop;
        }

        [Fact]
        public void ASmelterTakesWhatFitsAndTheRestGoesBackToTheChest()
        {
            var coal = Item("QuavetoTestCoal");
            var ore = Item("QuavetoTestOre");
            var chestGo = Made(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), Far, Quaternion.identity));
            var chestView = chestGo.GetComponent<ZNetView>();
            // The chest is given a non-zero creator id.
            chestView.GetZDO().Set(ZDOVars.s_creator, 1L);
            var chest = chestGo.GetComponent<Container>().GetInventory();
            var smelterGo = Made(new GameObject("smelter"));
            smelterGo.transform.position = Far + Vector3.right * 3f;
            var smelterView = smelterGo.AddComponent<ZNetView>();
            var smelter = smelterGo.AddComponent<Smelter>();
            smelter.m_fuelItem = coal;
            smelter.m_maxFuel = 10;
            smelterView.GetZDO().Set(ZDOVars.s_fuel, 7f);

            Transfer.Fill(smelterView, "QuavetoTestCoal", 8, false, chestView.GetZDO().m_uid);
            Transfer.Fill(smelterView, "QuavetoTestOre", 4, false, chestView.GetZDO().m_uid);
            // With 7 fuel of 10, only 3 coal fit, so the smelter reads 10 and 5 of the 8 go back
            // to the chest.
            Assert.Equal(10f, smelterView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
            Assert.Equal(5, chest.CountItems(coal.m_itemData.m_shared.m_name, -1, false));
            // The smelter takes none of the ore, so all 4 go back.
            Assert.Equal(4, chest.CountItems(ore.m_itemData.m_shared.m_name, -1, false));
        }
    }
}

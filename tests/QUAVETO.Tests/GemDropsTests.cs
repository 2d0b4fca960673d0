using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Gems] VanillaChestChancePercent: the game's treasure chests now and then hold a gem when they fill.
    [Collection("mod")]
    public class GemDropsTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly GameObject _ruby;

        public GemDropsTests()
        {
            Started.Ensure();
            // The gems' donor among the game's prefabs, then the mod's registering that waits for it.
            if (ObjectDB.instance.GetItemPrefab("Ruby") == null)
            {
                var ruby = new GameObject("Ruby");
                ruby.AddComponent<ItemDrop>();
                ObjectDB.instance.m_items.Add(ruby);
                ZNetScene.instance.m_prefabs.Add(ruby);
                _ruby = ruby;
            }
            TestWorld.PrefabsAvailable();
        }

        public void Dispose()
        {
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
            if (_ruby == null) return;
            ObjectDB.instance.m_items.Remove(_ruby);
            ZNetScene.instance.m_prefabs.Remove(_ruby);
            ZNetScene.instance.m_namedPrefabs.Remove("Ruby".GetStableHashCode());
            UnityEngine.Object.Destroy(_ruby);
        }

        private Inventory Filled(string name)
        {
            var chest = new GameObject(name).AddComponent<Container>();
            _made.Add(chest.gameObject);
            chest.AddDefaultItems();
            return chest.GetInventory();
        }

        private static int Gems(Inventory inventory) =>
            inventory.GetAllItems().Where(i => QUAVETO.Gems.All.Any(g => QUAVETO.Gems.PrefabOf(g) == i.m_dropPrefab)).Sum(i => i.m_stack);

        [Fact]
        public void TreasureChestsHoldOneGemByTheChanceAndOtherChestsNone()
        {
            var chance = TestWorld.Setting<float>("Gems", "VanillaChestChancePercent");
            var kept = chance.Value;
            try
            {
                chance.Value = 100f;
                Assert.Equal(1, Gems(Filled("TreasureChest_meadows")));
                Assert.Equal(0, Gems(Filled("piece_chest_wood")));
                chance.Value = 0f;
                Assert.Equal(0, Gems(Filled("TreasureChest_forest")));
            }
            finally
            {
                chance.Value = kept;
            }
        }
    }
}

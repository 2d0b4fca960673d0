/*
 * Tests that the game's treasure chests sometimes gain a gem as they fill, by the chance in the
 * mod's Gems settings. Each check builds a chest prefab in the world, reads its inventory and
 * counts gems in it; the chance is set to 100 and then 0 for the checks and put back afterwards.
 */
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

        public GemDropsTests() => Started.Ensure();

        public void Dispose()
        {
            // Chests are taken down through the scene, since they were made from its networked
            // prefabs.
            foreach (var go in _made) ZNetScene.instance.Destroy(go);
        }

        // A chest of the game, built in the world, which fills it as it is made.
        private Inventory Filled(string name)
        {
            var chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name)).GetComponent<Container>();
            _made.Add(chest.gameObject);
            return chest.GetInventory();
        }

        /// <summary>
        /// Stack sizes are summed, so a stack of two gems counts 2; an item counts when its drop
        /// prefab is one of the gem prefabs.
        /// </summary>
        private static int Gems(Inventory inventory) =>
            inventory.GetAllItems().Where(i => QUAVETO.Gems.All.Any(g => QUAVETO.Gems.PrefabOf(g) == i.m_dropPrefab)).Sum(i => i.m_stack);

        [Fact]
        public void TreasureChestsHoldOneGemByTheChanceAndOtherChestsNone()
        {
            var chance = TestWorld.Setting<float>("Gems", "VanillaChestChancePercent");
            var kept = chance.Value;
            try
            {
                // At 100 the roll always succeeds, so the meadows treasure chest must show exactly
                // one gem, while the player's wood chest shows none even so.
                chance.Value = 100f;
                Assert.Equal(1, Gems(Filled("TreasureChest_meadows")));
                Assert.Equal(0, Gems(Filled("piece_chest_wood")));
                chance.Value = 0f;
                Assert.Equal(0, Gems(Filled("TreasureChest_forestcrypt")));
            }
            finally
            {
                // Restored so that later tests in the collection see the chance as it was.
                chance.Value = kept;
            }
        }
    }
}

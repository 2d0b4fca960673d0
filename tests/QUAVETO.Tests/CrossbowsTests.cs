using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The mod's crossbows: registered once the game's donors are there, their pierce and chop from [Crossbows].
    [Collection("mod")]
    public class CrossbowsTests
    {
        public CrossbowsTests() => Started.Ensure();

        // An item of the game, known to ObjectDB and ZNetScene.
        private static ItemDrop Item(string name) => TestWorld.KnownItem(name).GetComponent<ItemDrop>();

        [Fact]
        public void TheWoodenCrossbowTakesItsPierceAndTheArbalestsChopShare()
        {
            var arbalest = Item("CrossbowArbalest").m_itemData.m_shared;
            arbalest.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            arbalest.m_damages.m_pierce = 100f;
            arbalest.m_damages.m_chop = 50f;
            var bolt = Item("BoltIron").m_itemData.m_shared;
            bolt.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            foreach (var name in new[] { "Wood", "DeerHide", "LeatherScraps", "Bronze", "FineWood", "Iron", "ElderBark", "Root", "Silver",
                "WolfPelt", "WolfFang", "BlackMetal", "LinenThread", "Feathers", "Obsidian", "Needle", "Upgrader0Weapon", "Upgrader1Weapon",
                "Upgrader2Weapon", "Upgrader3Weapon", "Upgrader4Weapon" })
                Item(name);
            TestWorld.PrefabsAvailable();

            var wood = ObjectDB.instance.GetItemPrefab("QUAVETO_CrossbowWood").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(0.5f, wood.m_damages.m_chop / wood.m_damages.m_pierce, 3);
            var damage = TestWorld.Setting<float>("Crossbows", "WoodDamage");
            float kept = damage.Value, pierce = wood.m_damages.m_pierce;
            damage.Value = kept * 2f;
            try
            {
                Assert.Equal(pierce * 2f, wood.m_damages.m_pierce, 3);
            }
            finally
            {
                damage.Value = kept;
            }
            Assert.Equal(pierce, wood.m_damages.m_pierce, 3);
        }
    }
}

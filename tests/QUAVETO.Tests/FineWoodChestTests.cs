using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The finewood chest: the reinforced chest copied to 15 slots, as sturdy as a wooden chest but never under 400, built while the setting is on.
    [Collection("mod")]
    public class FineWoodChestTests
    {
        public FineWoodChestTests() => Started.Ensure();

        [Fact]
        public void TheChestHasFifteenSlotsAtLeastFourHundredHealthAndFollowsItsSetting()
        {
            var chest = ZNetScene.instance.GetPrefab(FineWoodChest.PrefabName);
            var container = chest.GetComponent<Container>();
            Assert.Equal((5, 3), (container.m_width, container.m_height));
            var wood = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<WearNTear>().m_health;
            Assert.Equal(Mathf.Max(wood, 400f), chest.GetComponent<WearNTear>().m_health);
            // It is built with the hammer.
            Assert.Contains(chest, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);

            var enabled = TestWorld.Setting<bool>("FineWoodChest", "Enabled");
            enabled.Value = false;
            try
            {
                Assert.False(chest.GetComponent<Piece>().m_enabled);
            }
            finally
            {
                enabled.Value = true;
            }
            Assert.True(chest.GetComponent<Piece>().m_enabled);
        }
    }
}

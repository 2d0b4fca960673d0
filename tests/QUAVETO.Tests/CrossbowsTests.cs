/*
 * Checks that the wooden crossbow prefab is the same object in ObjectDB and ZNetScene, and that
 * its pierce follows the WoodDamage setting. Chop scales with pierce so their ratio stays fixed.
 */
using Xunit;

namespace QUAVETO.Tests
{
    // The mod's crossbows: made by the start from the game's donors, their pierce (and the chop that goes with it) from [Crossbows].
    [Collection("mod")]
    public class CrossbowsTests
    {
        public CrossbowsTests() => Started.Ensure();

        [Fact]
        public void TheWoodenCrossbowTakesItsPierceAndKeepsItsChopShare()
        {
            var wood = ObjectDB.instance.GetItemPrefab("QUAVETO_CrossbowWood").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Same(ObjectDB.instance.GetItemPrefab("QUAVETO_CrossbowWood"), ZNetScene.instance.GetPrefab("QUAVETO_CrossbowWood"));
            var damage = TestWorld.Setting<float>("Crossbows", "WoodDamage");
            // The chop share is chop divided by pierce, taken before the change. Doubling
            // WoodDamage must double pierce and leave this ratio unchanged.
            float kept = damage.Value, pierce = wood.m_damages.m_pierce, share = wood.m_damages.m_chop / pierce;
            damage.Value = kept * 2f;
            try
            {
                Assert.Equal(pierce * 2f, wood.m_damages.m_pierce, 3);
                Assert.Equal(share, wood.m_damages.m_chop / wood.m_damages.m_pierce, 3);
            }
            finally
            {
                damage.Value = kept;
            }
            // Once the setting is restored, pierce must return to its first value.
            Assert.Equal(pierce, wood.m_damages.m_pierce, 3);
        }
    }
}

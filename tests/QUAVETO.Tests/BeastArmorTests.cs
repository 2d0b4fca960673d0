/*
 * Sets the black-forest beast armor's armor share to 150 percent and steps the world so the item
 * is rebuilt. It then checks the new chest against the berserker chest it is made from. In finally
 * the share is restored and the world stepped again, so later tests see the item as configured.
 */
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The Beastmaster's armor sets, made from the game's berserker gear with their own armor share and set bonus.
    [Collection("mod")]
    public class BeastArmorTests
    {
        public BeastArmorTests() => Started.Ensure();

        [Fact]
        public void BearkinPiecesTakeTheirShareOfTheDonorsArmorAndMakeASet()
        {
            var donor = ObjectDB.instance.GetItemPrefab("ArmorBerserkerChest").GetComponent<ItemDrop>().m_itemData.m_shared;
            float armor = donor.m_armor;
            var entry = TestWorld.Setting<float>("BeastArmor.BlackForest", "ArmorPercent");
            var kept = entry.Value;
            try
            {
                entry.Value = 150f;
                Host.World.Step();
                var chest = ObjectDB.instance.GetItemPrefab("QUAVETO_BeastChestBlackForest").GetComponent<ItemDrop>().m_itemData.m_shared;
                // A share of 150 gives the donor's armor times 1.5, rounded; a donor of 21 would
                // give 31.5, which rounds to 32.
                Assert.Equal(Mathf.Round(armor * 1.5f), chest.m_armor);
                // The donor keeps its own armor, so building the chest leaves the berserker item
                // unchanged.
                Assert.Equal(armor, donor.m_armor);
                Assert.Equal(3, chest.m_setSize);
                var speed = TestWorld.Entry("BeastArmor.BlackForest", "SetRunSpeed");
                // SetRunSpeed is a percent read as a boxed value; 10 would give the set effect a
                // speed modifier of 0.1.
                Assert.Equal((float)speed.BoxedValue / 100f, ((SE_Stats)chest.m_setStatusEffect).m_speedModifier, 3);
            }
            finally
            {
                entry.Value = kept;
                Host.World.Step();
            }
        }
    }
}

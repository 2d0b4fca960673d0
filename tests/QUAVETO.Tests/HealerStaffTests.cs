using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The Staff of Healing: each cast costs a percent of health that grows with the staff's level, up to MaxHealthCost.
    [Collection("mod")]
    public class HealerStaffTests
    {
        public HealerStaffTests() => Started.Ensure();

        private static float CastCost(ItemDrop.ItemData.SharedData staff, int quality)
        {
            var attack = new Attack();
            attack.Start(Player.m_localPlayer, new ItemDrop.ItemData { m_shared = staff, m_quality = quality }, 0f);
            return attack.m_attackHealthPercentage;
        }

        [Fact]
        public void TheCastsHealthCostGrowsWithTheStaffsLevelUpToItsMost()
        {
            var staff = ObjectDB.instance.GetItemPrefab("QUAVETO_StaffHealing").GetComponent<ItemDrop>().m_itemData.m_shared;
            ConfigEntry<float> cost = Setting("HealthCost"), perLevel = Setting("HealthCostPerLevel"), most = Setting("MaxHealthCost");
            var kept = (cost.Value, perLevel.Value, most.Value);
            (cost.Value, perLevel.Value, most.Value) = (20f, 5f, 40f);
            try
            {
                Assert.Equal(20f, CastCost(staff, 1), 3);
                Assert.Equal(30f, CastCost(staff, 3), 3);
                Assert.Equal(40f, CastCost(staff, 8), 3);
            }
            finally
            {
                (cost.Value, perLevel.Value, most.Value) = kept;
            }
        }

        private static ConfigEntry<float> Setting(string key) => TestWorld.Setting<float>("HealerStaff", key);
    }
}

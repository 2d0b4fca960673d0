/*
 * Reads the staff's spawn-ability prefab and checks that its spawn list is rebuilt when
 * HealerPercent changes.
 */
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // The Staff of Dvergr Summoning: its spawner casts rogues and healers in the share HealerPercent sets.
    [Collection("mod")]
    public class DvergrStaffTests
    {
        public DvergrStaffTests() => Started.Ensure();

        [Fact]
        public void TheSpawnerCastsHealersInTheSetShareOfItsSlots()
        {
            var spawner = ZNetScene.instance.GetPrefab("QUAVETO_StaffDvergr_spawn").GetComponent<SpawnAbility>();
            var percent = TestWorld.Setting<int>("DvergrStaff", "HealerPercent");
            int kept = percent.Value;
            try
            {
                percent.Value = 25;
                // The list holds one hundred slots, so a percent maps straight onto a count:
                // twenty-five percent gives twenty-five healers.
                Assert.Equal(100, spawner.m_spawnPrefab.Length);
                Assert.Equal(25, spawner.m_spawnPrefab.Count(p => p.name == "QUAVETO_DvergrHealer"));
                percent.Value = 0;
                // At zero percent the list shrinks to a single rogue rather than one hundred
                // copies of it.
                Assert.Equal(new[] { "QUAVETO_DvergrRogue" }, spawner.m_spawnPrefab.Select(p => p.name));
            }
            finally
            {
                percent.Value = kept;
            }
        }
    }
}

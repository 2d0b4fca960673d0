using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The Staff of Dvergr Summoning: its spawner casts rogues and healers in the share HealerPercent sets.
    [Collection("mod")]
    public class DvergrStaffTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();

        public DvergrStaffTests() => Started.Ensure();

        public void Dispose() => TestWorld.Undo(_undo);

        // A prefab of the game the mod copies, asleep under an inactive holder; items join ObjectDB too.
        private void Vanilla(string name, params Type[] components)
        {
            if (PrefabManager.Instance.GetPrefab(name) == null) TestWorld.Vanilla(_undo, name, components);
        }

        [Fact]
        public void TheSpawnerCastsHealersInTheSetShareOfItsSlots()
        {
            foreach (var item in new[] { "StaffClusterbomb", "StaffSkeleton", "FlametalNew", "YggdrasilWood", "TrophyDvergr" })
                Vanilla(item, typeof(ItemDrop));
            foreach (var creature in new[] { "Skeleton_Friendly", "Dverger", "DvergerMageSupport" })
                Vanilla(creature, typeof(ZNetView), typeof(MonsterAI), typeof(Humanoid));
            Vanilla("staff_skeleton_spawn", typeof(SpawnAbility));
            TestWorld.PrefabsAvailable();
            var spawner = PrefabManager.Instance.GetPrefab("QUAVETO_StaffDvergr_spawn").GetComponent<SpawnAbility>();
            var percent = TestWorld.Setting<int>("DvergrStaff", "HealerPercent");
            int kept = percent.Value;
            try
            {
                percent.Value = 25;
                Assert.Equal(100, spawner.m_spawnPrefab.Length);
                Assert.Equal(25, spawner.m_spawnPrefab.Count(p => p.name == "QUAVETO_DvergrHealer"));
                percent.Value = 0;
                Assert.Equal(new[] { "QUAVETO_DvergrRogue" }, spawner.m_spawnPrefab.Select(p => p.name));
            }
            finally
            {
                percent.Value = kept;
            }
        }
    }
}

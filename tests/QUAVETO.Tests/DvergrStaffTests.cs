using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The Staff of Dvergr Summoning: its spawner casts rogues and healers in the share HealerPercent sets.
    [Collection("mod")]
    public class DvergrStaffTests : IDisposable
    {
        private readonly List<GameObject> _vanilla = new List<GameObject>();

        public DvergrStaffTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var prefab in _vanilla)
            {
                ObjectDB.instance.m_items.Remove(prefab);
                ZNetScene.instance.m_prefabs.Remove(prefab);
                ZNetScene.instance.m_namedPrefabs.Remove(prefab.name.GetStableHashCode());
                UnityEngine.Object.Destroy(prefab);
            }
        }

        // A prefab of the game the mod copies, asleep under an inactive holder; items join ObjectDB too.
        private void Vanilla(string name, params Type[] components)
        {
            if (PrefabManager.Instance.GetPrefab(name) != null) return;
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform);
            foreach (var type in components) prefab.AddComponent(type);
            if (prefab.GetComponent<ItemDrop>() != null) ObjectDB.instance.m_items.Add(prefab);
            ZNetScene.instance.m_prefabs.Add(prefab);
            _vanilla.Add(prefab);
            _vanilla.Add(holder);
        }

        [Fact]
        public void TheSpawnerCastsHealersInTheSetShareOfItsSlots()
        {
            foreach (var item in new[] { "StaffClusterbomb", "StaffSkeleton", "FlametalNew", "YggdrasilWood", "TrophyDvergr" })
                Vanilla(item, typeof(ItemDrop));
            foreach (var creature in new[] { "Skeleton_Friendly", "Dverger", "DvergerMageSupport" })
                Vanilla(creature, typeof(ZNetView), typeof(MonsterAI), typeof(Humanoid));
            Vanilla("staff_skeleton_spawn", typeof(SpawnAbility));
            typeof(PrefabManager).GetMethod("RaiseVanillaPrefabsAvailable", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var spawner = PrefabManager.Instance.GetPrefab("QUAVETO_StaffDvergr_spawn").GetComponent<SpawnAbility>();
            var percent = (ConfigEntry<int>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("DvergrStaff"), "HealerPercent")];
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

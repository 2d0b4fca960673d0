using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The finewood chest: the reinforced chest copied to 15 slots, as sturdy as a wooden chest but never under 400, built while the setting is on.
    [Collection("mod")]
    public class FineWoodChestTests : IDisposable
    {
        private readonly List<GameObject> _vanilla = new List<GameObject>();

        public FineWoodChestTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var prefab in _vanilla)
            {
                ZNetScene.instance.m_prefabs.Remove(prefab);
                ZNetScene.instance.m_namedPrefabs.Remove(prefab.name.GetStableHashCode());
                UnityEngine.Object.Destroy(prefab);
            }
        }

        // A chest piece of the game, asleep under an inactive holder.
        private GameObject Chest(string name, float health)
        {
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            var chest = new GameObject(name);
            chest.transform.SetParent(holder.transform);
            chest.AddComponent<Container>();
            chest.AddComponent<Piece>();
            chest.AddComponent<WearNTear>().m_health = health;
            ZNetScene.instance.m_prefabs.Add(chest);
            _vanilla.Add(chest);
            _vanilla.Add(holder);
            return chest;
        }

        [Fact]
        public void TheChestHasFifteenSlotsAtLeastFourHundredHealthAndFollowsItsSetting()
        {
            if (PrefabManager.Instance.GetPrefab(FineWoodChest.PrefabName) == null)
            {
                Chest("piece_chest", 1000f);
                Chest("piece_chest_wood", 200f);
                TestWorld.PrefabsAvailable();
            }
            var chest = PrefabManager.Instance.GetPrefab(FineWoodChest.PrefabName);
            var container = chest.GetComponent<Container>();
            Assert.Equal((5, 3), (container.m_width, container.m_height));
            Assert.Equal(400f, chest.GetComponent<WearNTear>().m_health);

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

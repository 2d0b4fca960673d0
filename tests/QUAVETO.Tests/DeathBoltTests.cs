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
    // The Death Bolt: a carapace bolt copy made at the black forge, its damage and recipe following the settings.
    [Collection("mod")]
    public class DeathBoltTests : IDisposable
    {
        private readonly List<GameObject> _vanilla = new List<GameObject>();

        public DeathBoltTests() => Started.Ensure();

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

        private static ConfigEntry<T> Setting<T>(string key) =>
            (ConfigEntry<T>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("DeathBolt"), key)];

        // The game's items the bolt is made from and of; then the mod's registering that waits for them.
        private void Registered()
        {
            foreach (var name in new[] { "BoltCarapace", "Blackwood", "YggdrasilWood", "CelestialFeather" })
            {
                if (ObjectDB.instance.GetItemPrefab(name) != null) continue;
                var holder = new GameObject("Prefabs");
                holder.SetActive(false);
                var item = new GameObject(name);
                item.transform.SetParent(holder.transform);
                item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
                ObjectDB.instance.m_items.Add(item);
                ZNetScene.instance.m_prefabs.Add(item);
                _vanilla.Add(holder);
                _vanilla.Add(item);
            }
            typeof(PrefabManager).GetMethod("RaiseVanillaPrefabsAvailable", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void TwentyBoltsComeOfFeathersAndWoodAndTheSettingsSetDamageAndRecipe()
        {
            Registered();
            var bolt = ObjectDB.instance.GetItemPrefab(DeathBolt.Prefab).GetComponent<ItemDrop>().m_itemData;
            var recipe = ObjectDB.instance.GetRecipe(bolt);
            Assert.Equal(20, recipe.m_amount);
            Assert.Equal(new[] { ("Blackwood", 5), ("YggdrasilWood", 1), ("CelestialFeather", 2) },
                recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));

            var damage = Setting<float>("Damage");
            float kept = damage.Value;
            try
            {
                damage.Value = 120f;
                Assert.Equal(120f, bolt.m_shared.m_damages.m_pierce);
                Setting<bool>("Enabled").Value = false;
                Assert.False(recipe.m_enabled);
            }
            finally
            {
                damage.Value = kept;
                Setting<bool>("Enabled").Value = true;
            }
        }
    }
}

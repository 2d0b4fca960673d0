using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The mod's foods: their recipes follow the toggles and their donor's station, their food values are kept as the mod sets them.
    [Collection("mod")]
    public class CustomFoodsTests : IDisposable
    {
        private readonly List<GameObject> _vanilla = new List<GameObject>();
        private readonly List<Recipe> _recipes = new List<Recipe>();

        public CustomFoodsTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var recipe in _recipes) ObjectDB.instance.m_recipes.Remove(recipe);
            foreach (var prefab in _vanilla)
            {
                ObjectDB.instance.m_items.Remove(prefab);
                ZNetScene.instance.m_prefabs.Remove(prefab);
                ZNetScene.instance.m_namedPrefabs.Remove(prefab.name.GetStableHashCode());
                UnityEngine.Object.Destroy(prefab);
            }
        }

        private static ConfigEntry<bool> Setting(string key) =>
            (ConfigEntry<bool>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Foods"), key)];

        // A prefab of the game, asleep under an inactive holder; items join ObjectDB too.
        private GameObject Vanilla(string name, Type component)
        {
            var known = PrefabManager.Instance.GetPrefab(name);
            if (known != null) return known;
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform);
            prefab.AddComponent(component);
            if (prefab.GetComponent<ItemDrop>() != null) ObjectDB.instance.m_items.Add(prefab);
            ZNetScene.instance.m_prefabs.Add(prefab);
            _vanilla.Add(prefab);
            _vanilla.Add(holder);
            return prefab;
        }

        private static ItemDrop.ItemData.SharedData Food(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

        private static Recipe RecipeOf(string prefab) =>
            ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData);

        [Fact]
        public void TheAleFollowsItsToggleAndTheSausageItsDonorsStationAndBothKeepTheirFoodValues()
        {
            foreach (var donor in new[] { "Lingondricka", "VikingCupcakeUncooked", "VikingCupcake", "Sausages" })
                Vanilla(donor, typeof(ItemDrop));
            Vanilla("piece_oven", typeof(CookingStation));
            typeof(PrefabManager).GetMethod("RaiseVanillaPrefabsAvailable", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var cauldron = Vanilla("piece_cauldron", typeof(CraftingStation)).GetComponent<CraftingStation>();
            var sausages = ScriptableObject.CreateInstance<Recipe>();
            sausages.m_item = ObjectDB.instance.GetItemPrefab("Sausages").GetComponent<ItemDrop>();
            sausages.m_craftingStation = cauldron;
            sausages.m_minStationLevel = 3;
            ObjectDB.instance.m_recipes.Add(sausages);
            _recipes.Add(sausages);
            var ale = Food("QUAVETO_NordicAle");
            ale.m_food = 1f;

            var toggle = Setting("NordicAle");
            toggle.Value = false;
            try
            {
                Assert.False(RecipeOf("QUAVETO_NordicAle").m_enabled);
                Assert.Equal(70f, ale.m_food);
                var sausage = RecipeOf("QUAVETO_ChickenSausage");
                Assert.Equal((cauldron, 3), (sausage.m_craftingStation, sausage.m_minStationLevel));
            }
            finally
            {
                toggle.Value = true;
            }
            Assert.True(RecipeOf("QUAVETO_NordicAle").m_enabled);
        }
    }
}

using System;
using System.Collections.Generic;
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
        private readonly List<Action> _undo = new List<Action>();
        private readonly List<Recipe> _recipes = new List<Recipe>();

        public CustomFoodsTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var recipe in _recipes) ObjectDB.instance.m_recipes.Remove(recipe);
            TestWorld.Undo(_undo);
        }

        private static ConfigEntry<bool> Setting(string key) => TestWorld.Setting<bool>("Foods", key);

        // A prefab of the game, asleep under an inactive holder; items join ObjectDB too.
        private GameObject Vanilla(string name, Type component) => PrefabManager.Instance.GetPrefab(name) ?? TestWorld.Vanilla(_undo, name, component);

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
            TestWorld.PrefabsAvailable();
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

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The reworked feasts: their numbers and recipe from the settings, or the vanilla ones back.
    [Collection("mod")]
    public class FeastsTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Recipe> _recipes = new List<Recipe>();

        public FeastsTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made)
            {
                ObjectDB.instance.m_items.Remove(go);
                UnityEngine.Object.Destroy(go);
            }
            foreach (var recipe in _recipes) ObjectDB.instance.m_recipes.Remove(recipe);
        }

        private ItemDrop Item(string name, bool recipe)
        {
            var go = new GameObject(name);
            _made.Add(go);
            var item = go.AddComponent<ItemDrop>();
            ObjectDB.instance.m_items.Add(go);
            if (recipe)
            {
                var made = ScriptableObject.CreateInstance<Recipe>();
                made.m_item = item;
                made.m_resources = new[] { new Piece.Requirement { m_resItem = item, m_amount = 1 } };
                ObjectDB.instance.m_recipes.Add(made);
                _recipes.Add(made);
            }
            return item;
        }

        [Fact]
        public void TheMeadowsFeastTakesItsNumbersAndRecipeAndGoesBackToVanilla()
        {
            var feast = Item("FeastMeadows", false).m_itemData.m_shared;
            feast.m_food = 35f;
            feast.m_foodBurnTime = 3000f;
            var material = Item("FeastMeadows_Material", true);
            var vanilla = _recipes[0].m_resources;
            var health = TestWorld.Setting<float>("Feasts.Meadows", "Health");
            var enabled = TestWorld.Setting<bool>("Feasts.Meadows", "Enabled");
            float kept = health.Value;
            try
            {
                // Without its spice the feast stays vanilla.
                foreach (var dish in new[] { "MinceMeatSauce", "BoarJerky", "QUAVETO_HoneyGlazedHam" }) Item(dish, false);
                health.Value = 50f;
                Assert.Equal(35f, feast.m_food);
                Item("SpiceForests", false);
                health.Value = 51f;
                Assert.Equal(51f, feast.m_food);
                Assert.Equal(TestWorld.Setting<float>("Feasts.Meadows", "Minutes").Value * 60f, feast.m_foodBurnTime);
                Assert.Equal(new[] { "MinceMeatSauce", "BoarJerky", "QUAVETO_HoneyGlazedHam", "SpiceForests" },
                    _recipes[0].m_resources.Select(r => r.m_resItem.name));
                enabled.Value = false;
                Assert.Equal((35f, 3000f), (feast.m_food, feast.m_foodBurnTime));
                Assert.Same(vanilla, _recipes[0].m_resources);
            }
            finally
            {
                enabled.Value = true;
                health.Value = kept;
            }
        }
    }
}

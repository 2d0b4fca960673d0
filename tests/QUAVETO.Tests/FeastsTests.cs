using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // The reworked feasts: their numbers and recipe from the settings, or the vanilla ones back.
    [Collection("mod")]
    public class FeastsTests
    {
        public FeastsTests() => Started.Ensure();

        [Fact]
        public void TheMeadowsFeastTakesItsNumbersAndRecipeAndGoesBackToVanilla()
        {
            var feast = ObjectDB.instance.GetItemPrefab("FeastMeadows").GetComponent<ItemDrop>().m_itemData.m_shared;
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == "FeastMeadows_Material");
            var health = TestWorld.Setting<float>("Feasts.Meadows", "Health");
            var enabled = TestWorld.Setting<bool>("Feasts.Meadows", "Enabled");
            var ham = TestWorld.Setting<bool>("Foods", "HoneyGlazedHam");
            float kept = health.Value;
            try
            {
                // Switched off, the feast has the game's numbers and recipe.
                enabled.Value = false;
                var vanilla = (feast.m_food, feast.m_foodBurnTime, recipe.m_resources);
                enabled.Value = true;
                health.Value = 51f;
                Assert.Equal(51f, feast.m_food);
                Assert.Equal(TestWorld.Setting<float>("Feasts.Meadows", "Minutes").Value * 60f, feast.m_foodBurnTime);
                Assert.Equal(new[] { "MinceMeatSauce", "BoarJerky", "QUAVETO_HoneyGlazedHam", "SpiceForests" },
                    recipe.m_resources.Select(r => r.m_resItem.name));
                // A dish of it whose recipe is switched off keeps the feast the game's.
                ham.Value = false;
                health.Value = 52f;
                Assert.Equal(vanilla, (feast.m_food, feast.m_foodBurnTime, recipe.m_resources));
            }
            finally
            {
                ham.Value = true;
                enabled.Value = true;
                health.Value = kept;
            }
        }
    }
}

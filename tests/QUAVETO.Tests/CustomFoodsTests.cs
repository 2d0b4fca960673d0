using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // The mod's foods: their recipes follow the toggles and their donor's station, their food values are kept as the mod sets them.
    [Collection("mod")]
    public class CustomFoodsTests
    {
        public CustomFoodsTests() => Started.Ensure();

        private static ConfigEntry<bool> Setting(string key) => TestWorld.Setting<bool>("Foods", key);

        private static ItemDrop.ItemData.SharedData Food(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

        private static Recipe RecipeOf(string prefab) =>
            ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData);

        [Fact]
        public void TheAleFollowsItsToggleAndTheSausageItsDonorsStationAndBothKeepTheirFoodValues()
        {
            // The donor's recipe moved to another station, as a change of the game's recipes moves it.
            var sausages = RecipeOf("Sausages");
            var before = (sausages.m_craftingStation, sausages.m_minStationLevel);
            var forge = ZNetScene.instance.GetPrefab("forge").GetComponent<CraftingStation>();
            (sausages.m_craftingStation, sausages.m_minStationLevel) = (forge, 3);
            var ale = Food("QUAVETO_NordicAle");
            ale.m_food = 1f;

            var toggle = Setting("NordicAle");
            toggle.Value = false;
            try
            {
                Assert.False(RecipeOf("QUAVETO_NordicAle").m_enabled);
                Assert.Equal(70f, ale.m_food);
                var sausage = RecipeOf("QUAVETO_ChickenSausage");
                Assert.Equal((forge, 3), (sausage.m_craftingStation, sausage.m_minStationLevel));
            }
            finally
            {
                (sausages.m_craftingStation, sausages.m_minStationLevel) = before;
                toggle.Value = true;
            }
            Assert.True(RecipeOf("QUAVETO_NordicAle").m_enabled);
        }
    }
}

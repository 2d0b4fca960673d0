using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The crafting panel's list at the stations of [CraftTabs] Stations.
    [Collection("mod")]
    public class CraftTabsTests
    {
        public CraftTabsTests() => Started.Ensure();

        private static Recipe Recipe(string name, float damage)
        {
            var item = new GameObject(name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = name;
            item.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            item.m_itemData.m_shared.m_damages.m_slash = damage;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = item;
            return recipe;
        }

        [Fact]
        public void TheForgesListPutsWhatCanBeCraftedFirstThenTheStrongest()
        {
            var gui = InventoryGui.instance;
            var forge = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("forge")).GetComponent<CraftingStation>();
            Player.m_localPlayer.SetCraftingStation(forge);
            try
            {
                Recipe weak = Recipe("SwordWeak", 10f), strong = Recipe("SwordStrong", 50f), locked = Recipe("SwordLocked", 90f);
                gui.AddRecipeToList(Player.m_localPlayer, locked, null, false);
                gui.AddRecipeToList(Player.m_localPlayer, weak, null, true);
                gui.AddRecipeToList(Player.m_localPlayer, strong, null, true);
                gui.UpdateRecipeList(new List<Recipe> { locked, weak, strong });
                Assert.Equal(new[] { strong, weak, locked }, gui.m_availableRecipes.ConvertAll(pair => pair.Recipe));
            }
            finally
            {
                Player.m_localPlayer.SetCraftingStation(null);
                gui.m_availableRecipes.Clear();
                ZNetScene.instance.Destroy(forge.gameObject);
            }
        }
    }
}

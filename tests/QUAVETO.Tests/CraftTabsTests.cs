/*
 * The forge's recipe list is checked for its order. Three test recipes for one-handed weapons,
 * with slash damage 10, 50 and 90, are given to a forge the player stands at, and the strongest is
 * made uncraftable. The open window must list the craftable ones first, strongest first.
 * Everything is removed again in finally.
 */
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
            // A bare item. Its slash damage is what the list orders by.
            var item = new GameObject(name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = name;
            item.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            item.m_itemData.m_shared.m_damages.m_slash = damage;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = item;
            return recipe;
        }

        // The player at the forge opens the window.
        [Fact]
        public void TheForgesListPutsWhatCanBeCraftedFirstThenTheStrongest()
        {
            var gui = InventoryGui.instance;
            var forge = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("forge")).GetComponent<CraftingStation>();
            // The player now counts as standing at this forge, so its recipes show.
            Player.m_localPlayer.SetCraftingStation(forge);
            var mine = new List<Recipe>();
            try
            {
                Recipe weak = Recipe("SwordWeak", 10f), strong = Recipe("SwordStrong", 50f), locked = Recipe("SwordLocked", 90f);
                // The strongest asks for more bronze than the player has; the three are the forge's.
                locked.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>(), m_amount = 999 } };
                mine = new List<Recipe> { locked, weak, strong };
                foreach (var recipe in mine) recipe.m_craftingStation = forge;
                ObjectDB.instance.m_recipes.AddRange(mine);
                gui.Show(null);
                // Only the three test recipes, in the order listed: strong at 50 before weak at
                // 10, then the locked 90.
                Assert.Equal(new[] { strong, weak, locked }, gui.m_availableRecipes.ConvertAll(pair => pair.Recipe).FindAll(mine.Contains));
            }
            finally
            {
                // Undone in reverse: recipes out, window closed, station cleared, list emptied,
                // forge destroyed.
                ObjectDB.instance.m_recipes.RemoveAll(mine.Contains);
                gui.Hide();
                Player.m_localPlayer.SetCraftingStation(null);
                gui.m_availableRecipes.Clear();
                ZNetScene.instance.Destroy(forge.gameObject);
            }
        }
    }
}

/*
 * Adds recipes on a forge for a sword and a material, each with a maximum quality of 4. It checks
 * the station level an upgrade asks, capped by UpgradeStationLevel for gear only. It also checks
 * the discount text shown when the player's forge is above the item's level. Stations are forge
 * copies whose private level is set by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Ordinary stations past the gear's maximum: the station level an upgrade asks and the station's discount.
    [Collection("mod")]
    public class StationUpgradesTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Recipe> _recipes = new List<Recipe>();

        public StationUpgradesTests() => Started.Ensure();

        public void Dispose()
        {
            // The player's station and the selected recipe are cleared first, so neither refers to
            // a station or recipe that is removed below.
            Player.m_localPlayer.SetCraftingStation(null);
            InventoryGui.instance.m_selectedRecipe = null;
            foreach (var recipe in _recipes) ObjectDB.instance.m_recipes.Remove(recipe);
            foreach (var go in _made) ZNetScene.instance.Destroy(go);
            Host.World.Step();
        }

        private T Made<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            _made.Add(go);
            return go.AddComponent<T>();
        }

        // A forge of this level, built in the world.
        private CraftingStation Station(int level)
        {
            var station = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("forge")).GetComponent<CraftingStation>();
            _made.Add(station.gameObject);
            // m_level is private, so Traverse writes the level directly.
            Traverse.Create(station).Field("m_level").SetValue(level);
            return station;
        }

        // A recipe of the game's database at a station of level 2 for an item of this type with a maximum of 4.
        private Recipe Recipe(ItemDrop.ItemData.ItemType type)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = Made<ItemDrop>("Made" + type);
            recipe.m_item.m_itemData.m_shared.m_name = "$item_made" + type;
            recipe.m_item.m_itemData.m_shared.m_itemType = type;
            recipe.m_item.m_itemData.m_shared.m_maxQuality = 4;
            // The recipe's own station is a level 1 forge, and the levels the tests check come
            // from m_minStationLevel.
            recipe.m_craftingStation = Station(1);
            recipe.m_minStationLevel = 2;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Iron").GetComponent<ItemDrop>(), m_amount = 20, m_amountPerLevel = 10 } };
            ObjectDB.instance.m_recipes.Add(recipe);
            _recipes.Add(recipe);
            return recipe;
        }

        [Fact]
        public void GearUpgradesAskAtMostTheConfiguredStationLevel()
        {
            var sword = Recipe(ItemDrop.ItemData.ItemType.OneHandedWeapon);
            var bar = Recipe(ItemDrop.ItemData.ItemType.Material);
            var level = TestWorld.Setting<int>("CraftingStations", "UpgradeStationLevel");
            // The game: the recipe's level plus one a level, held at the maximum's past it.
            Assert.Equal(3, sword.GetRequiredStationLevel(2));
            // The game would ask 5 at quality 4, but under the default setting the sword is held
            // at 4, and so it stays at quality 9.
            Assert.Equal(4, sword.GetRequiredStationLevel(4));
            Assert.Equal(4, sword.GetRequiredStationLevel(9));
            // The material recipe asks only its base of 2, even at quality 4.
            Assert.Equal(2, bar.GetRequiredStationLevel(4));
            level.Value = 0;
            try
            {
                // At 0 the sword asks the game's own 5 past its maximum, 2 plus 3 for quality 4.
                Assert.Equal(5, sword.GetRequiredStationLevel(9));
            }
            finally
            {
                // The setting goes back to its default, not to a kept value.
                level.Value = (int)level.DefaultValue;
            }
        }

        [Fact]
        public void HighStationsShowTheirDiscountOnUpgradesPastTheItemLevel()
        {
            var sword = Recipe(ItemDrop.ItemData.ItemType.OneHandedWeapon);
            var gui = InventoryGui.instance;
            var craftType = gui.m_itemCraftType;
            // m_shared is the recipe item's own data, so the selected item is that sword at
            // quality 4.
            var item = new ItemDrop.ItemData { m_shared = sword.m_item.m_itemData.m_shared, m_quality = 4 };
            gui.m_selectedRecipe = new InventoryGui.RecipeDataPair { Recipe = sword, ItemData = item };
            // Three levels past 4 at 5% each.
            Player.m_localPlayer.SetCraftingStation(Station(7));
            // Resetting the text before each update leaves only this call's result to check.
            craftType.text = "Upgrade";
            gui.UpdateRecipe(Player.m_localPlayer, 0f);
            Assert.Contains("-15%", craftType.text);

            item.m_quality = 3;
            craftType.text = "Upgrade";
            gui.UpdateRecipe(Player.m_localPlayer, 0f);
            // At quality 3 the same level 7 forge leaves the text as plain "Upgrade".
            Assert.Equal("Upgrade", craftType.text);
        }
    }
}

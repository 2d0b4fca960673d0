// Stands in for Jotunn.Entities.CustomRecipe: a recipe whose item, stations and ingredients are named and found once the game's prefabs exist.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        private readonly RecipeConfig _config;

        public CustomRecipe(RecipeConfig config)
        {
            _config = config;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = !string.IsNullOrEmpty(config.Name) ? config.Name : "Recipe_" + config.Item;
            Recipe.m_amount = config.Amount;
            Recipe.m_minStationLevel = config.MinStationLevel;
        }

        internal Recipe Recipe { get; }

        // Finds the named prefabs; what is missing is left out and logged.
        internal void Resolve()
        {
            Recipe.m_item = Lookup.Item(_config.Item, Recipe.name);
            Recipe.m_craftingStation = Lookup.Station(_config.CraftingStation, Recipe.name);
            Recipe.m_repairStation = Lookup.Station(_config.RepairStation, Recipe.name);
            Recipe.m_resources = Lookup.Requirements(_config.Requirements, Recipe.name);
        }
    }
}

// Stands in for Jotunn.Configs.RecipeConfig: a recipe of its own for an item, by prefab and station names.
namespace Jotunn.Configs
{
    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        internal int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

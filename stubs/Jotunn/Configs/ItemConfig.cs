// Stands in for Jotunn.Configs.ItemConfig: the texts and the recipe of a custom item.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    /// <summary>
    /// A custom item's recipe; each added ingredient is recoverable, and Requirements copies the
    /// list.
    /// </summary>
    public class ItemConfig
    {
        private readonly List<RequirementConfig> _requirements = new List<RequirementConfig>();

        public string Name { get; set; }
        public string Description { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public bool Enabled { get; set; } = true;

        internal RequirementConfig[] Requirements => _requirements.ToArray();

        public void AddRequirement(string item, int amount, int amountPerLevel = 0) =>
            _requirements.Add(new RequirementConfig(item, amount, amountPerLevel, true));
    }
}

// Stands in for Jotunn.Configs.PieceConfig: the texts, table, category, station and cost of a custom piece.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        private readonly List<RequirementConfig> _requirements = new List<RequirementConfig>();

        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public Sprite Icon { get; set; }
        public string CraftingStation { get; set; }

        /// <summary>
        /// Read-only and internal in this stub, unlike Jotunn's public settable Requirements; each
        /// read copies the added requirements into a new array.
        /// </summary>
        internal RequirementConfig[] Requirements => _requirements.ToArray();

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement != null) _requirements.Add(requirement);
        }
    }
}

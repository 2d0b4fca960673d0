// Stands in for Jotunn.Entities.CustomItem: an item prefab of a mod (often a clone of a game item) with its recipe.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        }

        public CustomItem(string name, string basePrefabName)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), false)
        {
        }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
            : this(name, basePrefabName)
        {
            Apply(itemConfig);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal CustomRecipe Recipe { get; private set; }

        // The config's texts go on the item at once; its recipe (off when the config says so) joins the game when the scene starts.
        private void Apply(ItemConfig config)
        {
            if (config == null || ItemDrop == null) return;
            var shared = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(config.Name)) shared.m_name = config.Name;
            if (!string.IsNullOrEmpty(config.Description)) shared.m_description = config.Description;
            Recipe = new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_" + ItemPrefab.name,
                Item = ItemPrefab.name,
                Amount = config.Amount,
                CraftingStation = config.CraftingStation,
                RepairStation = config.RepairStation,
                MinStationLevel = config.MinStationLevel,
                Requirements = config.Requirements
            });
            Recipe.Recipe.m_enabled = config.Enabled;
        }
    }
}

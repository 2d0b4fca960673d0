// Stands in for Jotunn.Managers.ItemManager: keeps a mod's items, recipes, status effects and item conversions and puts them into the game's ObjectDB.
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> _statusEffects = new List<CustomStatusEffect>();
        private readonly List<CustomItemConversion> _conversions = new List<CustomItemConversion>();

        public static ItemManager Instance { get; } = new ItemManager();

        // Raised once the registered items are in the game's ObjectDB.
        public static event Action OnItemsRegistered;

        internal static void RaiseItemsRegistered() => OnItemsRegistered?.Invoke();

        // False when the item has no prefab or another prefab of its name is kept already.
        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null) return false;
            var known = GetItem(customItem.ItemPrefab.name);
            if (known != null && known.ItemPrefab != customItem.ItemPrefab) return false;
            if (known != null)
            {
                _items.Remove(known);
                if (known.Recipe != null) _recipes.Remove(known.Recipe);
            }
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (HostEvents.Started) ApplyItem(customItem);
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            return true;
        }

        public CustomItem GetItem(string itemName) =>
            _items.Find(item => item.ItemPrefab != null && item.ItemPrefab.name == itemName);

        // False when a recipe of its name is kept already.
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe?.Recipe == null || _recipes.Exists(recipe => recipe.Recipe.name == customRecipe.Recipe.name)) return false;
            _recipes.Add(customRecipe);
            if (HostEvents.Started) ApplyRecipe(customRecipe);
            return true;
        }

        // False when another status effect of its name is kept already.
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            var effect = customStatusEffect?.StatusEffect;
            if (effect == null) return false;
            var known = _statusEffects.Find(other => other.StatusEffect == effect || !string.IsNullOrEmpty(effect.name) && other.StatusEffect.name == effect.name);
            if (known != null && known.StatusEffect != effect) return false;
            _statusEffects.Remove(known);
            _statusEffects.Add(customStatusEffect);
            if (HostEvents.Started) ApplyStatusEffect(customStatusEffect);
            return true;
        }

        /// <summary>
        /// Only cooking conversions are taken in this stub, each going to a CookingStation, unlike
        /// Jotunn, whose item conversions can also go to fermenters, smelters and incinerators.
        /// </summary>
        public bool AddItemConversion(CustomItemConversion itemConversion)
        {
            var config = itemConversion?.Config;
            if (config == null || string.IsNullOrEmpty(config.Station) || string.IsNullOrEmpty(config.FromItem) || string.IsNullOrEmpty(config.ToItem)) return false;
            _conversions.Add(itemConversion);
            if (HostEvents.Started) ApplyConversion(itemConversion);
            return true;
        }

        internal void Apply()
        {
            foreach (var item in _items) ApplyItem(item);
            foreach (var effect in _statusEffects) ApplyStatusEffect(effect);
            foreach (var recipe in _recipes) ApplyRecipe(recipe);
            foreach (var conversion in _conversions) ApplyConversion(conversion);
        }

        private static void ApplyItem(CustomItem item)
        {
            var db = ObjectDB.instance;
            if (db == null) return;
            // An item of that name in ObjectDB already stays.
            if (db.GetItemPrefab(item.ItemPrefab.name) == null) db.m_items.Add(item.ItemPrefab);
            Lookup.AddToScene(item.ItemPrefab);
        }

        private static void ApplyRecipe(CustomRecipe recipe)
        {
            var db = ObjectDB.instance;
            if (db == null) return;
            recipe.Resolve();
            // A recipe whose item is missing (logged) stays out.
            if (recipe.Recipe.m_item != null && !db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
        }

        private static void ApplyStatusEffect(CustomStatusEffect effect)
        {
            var db = ObjectDB.instance;
            if (db == null || db.m_StatusEffects.Contains(effect.StatusEffect)) return;
            db.m_StatusEffects.Add(effect.StatusEffect);
        }

        // The conversion joins the station prefab's list, unless one from the same item is there.
        private static void ApplyConversion(CustomItemConversion conversion)
        {
            var config = conversion.Config;
            var owner = "Conversion " + config.FromItem + " -> " + config.ToItem;
            var station = PrefabManager.Instance.GetPrefab(config.Station)?.GetComponent<CookingStation>();
            if (station == null)
            {
                Lookup.Log.LogWarning(owner + ": no cooking station " + config.Station + ".");
                return;
            }
            var from = Lookup.Item(config.FromItem, owner);
            var to = Lookup.Item(config.ToItem, owner);
            if (from == null || to == null) return;
            if (station.m_conversion.Exists(known => known != null && known.m_from == from)) return;
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = from, m_to = to, m_cookTime = config.CookTime });
        }
    }
}

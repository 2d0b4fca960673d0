/*
 * Adds test items and recipes to ObjectDB and checks how IdolsByBiome changes them. With the
 * switch on, each recipe named in IdolTierByItem takes the upgrade idol of the tier listed for it,
 * with the weapon or armor kind chosen by the item's type. With the switch off, each recipe gets
 * its own resources back. Dispose takes every added recipe and item out of ObjectDB and destroys
 * the items, so the database is left as the test found it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [ForgeOfPotential]: the listed recipes ask for the upgrade idol of their biome's tier.
    [Collection("mod")]
    public class IdolTiersTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Recipe> _recipes = new List<Recipe>();

        public IdolTiersTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var recipe in _recipes) ObjectDB.instance.m_recipes.Remove(recipe);
            foreach (var item in _made)
            {
                ObjectDB.instance.m_items.Remove(item);
                UnityEngine.Object.Destroy(item);
            }
        }

        private static ConfigEntry<T> Setting<T>(string key) => TestWorld.Setting<T>("ForgeOfPotential", key);

        // An item of the game's database, made here when the host lacks it.
        private ItemDrop Item(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            var known = ObjectDB.instance.GetItemPrefab(name);
            // An item the host already has is returned as it is and not recorded, so Dispose
            // leaves it alone.
            if (known != null) return known.GetComponent<ItemDrop>();
            var item = new GameObject(name);
            var drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_itemType = type;
            // Made items are registered in ObjectDB so that lookups by name find them.
            ObjectDB.instance.m_items.Add(item);
            _made.Add(item);
            return drop;
        }

        private Recipe Recipe(ItemDrop item, params Piece.Requirement[] resources)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = item;
            recipe.m_resources = resources;
            ObjectDB.instance.m_recipes.Add(recipe);
            _recipes.Add(recipe);
            return recipe;
        }

        /// <summary>
        /// The one requirement flagged as the upgrader; Single throws if there is none or more than
        /// one.
        /// </summary>
        private static ItemDrop Idol(Recipe recipe) => recipe.m_resources.Single(r => r.m_upgraderResource).m_resItem;

        [Fact]
        public void ListedRecipesTakeTheIdolOfTheirTierAndGetTheGamesBackWhenOff()
        {
            var wood = Item("Wood");
            // Idols of tiers 0 to 7 of both kinds, so every tier listed has an item to point at.
            for (int tier = 0; tier < 8; tier++)
            {
                Item("Upgrader" + tier + "Weapon");
                Item("Upgrader" + tier + "Armor");
            }
            // The axe costs 10 wood and 2 tier-1 weapon idols.
            var axe = Recipe(Item("QuavetoTestAxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon),
                new Piece.Requirement { m_resItem = wood, m_amount = 10 },
                new Piece.Requirement { m_resItem = Item("Upgrader1Weapon"), m_amount = 2, m_upgraderResource = true });
            // The hood starts with no idol at all.
            var hood = Recipe(Item("QuavetoTestHood", ItemDrop.ItemData.ItemType.Helmet),
                new Piece.Requirement { m_resItem = wood, m_amount = 5 });
            var enabled = Setting<bool>("IdolsByBiome");
            var list = Setting<string>("IdolTierByItem");
            var kept = (enabled.Value, list.Value);
            try
            {
                enabled.Value = true;
                // The sword entry names an item with no recipe here and a tier beyond the idols
                // made.
                list.Value = "QuavetoTestAxe:3, QuavetoTestHood:5, QuavetoTestSword:9";
                // A two-handed weapon listed at tier 3 takes the tier-3 weapon idol, keeping its
                // amount of 2.
                Assert.Equal("Upgrader3Weapon", Idol(axe).name);
                Assert.Equal(2, axe.m_resources.Single(r => r.m_upgraderResource).m_amount);
                // A helmet takes the armor idol of its tier, even though it had no idol before.
                Assert.Equal("Upgrader5Armor", Idol(hood).name);
                // Materials that are not idols keep their amounts.
                Assert.Equal(10, axe.m_resources.Single(r => r.m_resItem == wood).m_amount);

                enabled.Value = false;
                // Off again, the axe is back to its own tier-1 idol and the hood to no idol.
                Assert.Equal("Upgrader1Weapon", Idol(axe).name);
                Assert.DoesNotContain(hood.m_resources, r => r.m_upgraderResource);
            }
            finally
            {
                (enabled.Value, list.Value) = kept;
            }
        }
    }
}

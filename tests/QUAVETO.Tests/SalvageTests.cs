/*
 * Registers a test iron prefab and a helmet recipe that costs 20 of it. The test burns one helmet
 * in an instantiated incinerator by running its private Incinerate coroutine to the end. A
 * ReturnPercent of 25 must leave 5 iron and no helmet in the container. The iron goes into both
 * ZNetScene prefab tables so the burn can find it, and Dispose takes both entries and the recipe
 * back out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The obliterator gives back a share of the materials that equipment burnt in it cost.
    [Collection("mod")]
    public class SalvageTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private Recipe _recipe;
        private GameObject _iron;

        public SalvageTests() => Started.Ensure();

        public void Dispose()
        {
            ObjectDB.instance.m_recipes.Remove(_recipe);
            ZNetScene.instance.m_prefabs.Remove(_iron);
            ZNetScene.instance.m_namedPrefabs.Remove(_iron.name.GetStableHashCode());
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
        }

        // The game's prefab of an item, asleep under an inactive holder.
        private GameObject Prefab(string name, string token)
        {
            // The holder is inactive, so the prefab under it stays inactive like a stored game
            // prefab; Dispose destroys it with the holder.
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            _made.Add(holder);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform);
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            return prefab;
        }

        [Fact]
        public void BurntEquipmentGivesBackAShareOfItsMaterials()
        {
            _iron = Prefab("SalvageIron", "$item_salvageiron");
            ZNetScene.instance.m_prefabs.Add(_iron);
            ZNetScene.instance.m_namedPrefabs[_iron.name.GetStableHashCode()] = _iron;
            var helmet = Prefab("SalvageHelmet", "$item_salvagehelmet").GetComponent<ItemDrop>();
            helmet.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
            helmet.m_itemData.m_shared.m_maxQuality = 4;
            _recipe = ScriptableObject.CreateInstance<Recipe>();
            _recipe.m_item = helmet;
            // An m_amountPerLevel of 0 keeps the cost at 20, whatever the helmet's quality.
            _recipe.m_resources = new[] { new Piece.Requirement { m_resItem = _iron.GetComponent<ItemDrop>(), m_amount = 20, m_amountPerLevel = 0 } };
            ObjectDB.instance.m_recipes.Add(_recipe);

            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("incinerator"));
            _made.Add(go);
            var obliterator = go.GetComponent<Incinerator>();
            var container = obliterator.m_container;
            var item = helmet.m_itemData.Clone();
            item.m_stack = 1;
            container.GetInventory().AddItem(item);
            var percent = TestWorld.Setting<int>("Obliterator", "ReturnPercent");
            var kept = percent.Value;
            // 25% of the recipe's 20 iron is 5, the count asserted below; the old percent is put
            // back in finally.
            percent.Value = 25;
            try
            {
                // The burn, as the obliterator's lever starts it.
                var burn = (IEnumerator)AccessTools.Method(typeof(Incinerator), "Incinerate").Invoke(obliterator, new object[] { 0L });
                // Each MoveNext runs the coroutine to its next yield at once, so the whole burn
                // ends inside this loop without waiting for frames.
                while (burn.MoveNext()) { }
            }
            finally
            {
                percent.Value = kept;
            }

            // 25% of 20 iron.
            var left = container.GetInventory().GetAllItems();
            Assert.Equal(5, left.Where(i => i.m_shared.m_name == "$item_salvageiron").Sum(i => i.m_stack));
            Assert.DoesNotContain(left, i => i.m_shared.m_name == "$item_salvagehelmet");
        }
    }
}

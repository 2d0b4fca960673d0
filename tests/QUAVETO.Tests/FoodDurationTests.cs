/*
 * Registers test foods and a feast table with ObjectDB and ZNetScene, then changes the Food
 * settings and reads each food's burn time. It checks that ordinary foods take BaseMinutes times
 * DurationMultiplier, that excluded foods and a feast's food keep their own time, and that
 * disabling the feature restores the original time. Dispose unregisters and destroys everything
 * the test made.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Every food's burn time follows BaseMinutes and DurationMultiplier; feasts and the Exclude list keep theirs.
    [Collection("mod")]
    public class FoodDurationTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public FoodDurationTests() => Started.Ensure();

        public void Dispose()
        {
            // Each object is removed from ObjectDB items and ZNetScene prefabs before it is
            // destroyed, so later passes over those lists never meet a destroyed object.
            foreach (var go in _made)
            {
                ObjectDB.instance.m_items.Remove(go);
                ZNetScene.instance.m_prefabs.Remove(go);
                UnityEngine.Object.Destroy(go);
            }
        }

        private static ConfigEntry<T> Setting<T>(string key) => TestWorld.Setting<T>("Food", key);

        // A food of the game with ten minutes of burn time, known to ObjectDB.
        private ItemDrop Food(string name)
        {
            var go = new GameObject(name);
            _made.Add(go);
            var item = go.AddComponent<ItemDrop>();
            // A nonzero food value marks the item as food; six hundred seconds of burn time is the
            // ten minutes the asserts expect untouched foods to keep.
            item.m_itemData.m_shared.m_food = 20f;
            item.m_itemData.m_shared.m_foodBurnTime = 600f;
            // Registered in ObjectDB so a pass over the game's items includes it.
            ObjectDB.instance.m_items.Add(go);
            return item;
        }

        [Fact]
        public void FoodsLastTheBaseTimesTheMultiplierButFeastsAndExcludedKeepTheirs()
        {
            var multiplier = Setting<float>("DurationMultiplier");
            var exclude = Setting<string>("Exclude");
            var enabled = Setting<bool>("Enabled");
            float keptMultiplier = multiplier.Value;
            string keptExclude = exclude.Value;
            try
            {
                var bread = Food("QuavetoTestBread").m_itemData.m_shared;
                var excluded = Food("QuavetoTestJerky").m_itemData.m_shared;
                var stew = Food("QuavetoTestStew");
                var served = stew.m_itemData.m_shared;
                var feast = new GameObject("QuavetoTestTable");
                _made.Add(feast);
                // The stew is the table's food, which makes it a feast's food that keeps its own
                // burn time.
                feast.AddComponent<Feast>().m_foodItem = stew;
                ZNetScene.instance.m_prefabs.Add(feast);
                // Both settings are set after the items exist, so the asserts pass only if a
                // settings change updates burn times right away.
                exclude.Value = "QuavetoTestJerky";
                multiplier.Value = 2f;
                // Worked example: a BaseMinutes of thirty would give 30 × 60 × 2 = 3600 seconds.
                Assert.Equal(Setting<float>("BaseMinutes").Value * 60f * 2f, bread.m_foodBurnTime);
                Assert.Equal(600f, excluded.m_foodBurnTime);
                Assert.Equal(600f, served.m_foodBurnTime);
                enabled.Value = false;
                // Disabling the feature puts the bread back to its original six hundred seconds.
                Assert.Equal(600f, bread.m_foodBurnTime);
            }
            finally
            {
                enabled.Value = true;
                multiplier.Value = keptMultiplier;
                exclude.Value = keptExclude;
            }
        }
    }
}

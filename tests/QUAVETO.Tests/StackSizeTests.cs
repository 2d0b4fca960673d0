using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Stacks]: the stack limits of the game's items, and loaded stacks that keep their size.
    [Collection("mod")]
    public class StackSizeTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public StackSizeTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var item in _made)
            {
                ObjectDB.instance.m_items.Remove(item);
                UnityEngine.Object.Destroy(item);
            }
        }

        private static ConfigEntry<T> Setting<T>(string key) => TestWorld.Setting<T>("Stacks", key);

        // An item of the game's item database with its own stack limit.
        private ItemDrop.ItemData.SharedData Item(string name, int stack, bool durability = false)
        {
            var item = new GameObject(name);
            var drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_shared.m_useDurability = durability;
            ObjectDB.instance.m_items.Add(item);
            _made.Add(item);
            return drop.m_itemData.m_shared;
        }

        [Fact]
        public void MultiplierAndOverridesSetLimitsButSkipExcludedDurableAndSingleItems()
        {
            var wood = Item("QuavetoTestWood", 50);
            var coins = Item("QuavetoTestCoins", 50);
            var stone = Item("QuavetoTestStone", 50);
            var sword = Item("QuavetoTestSword", 1, durability: true);
            var egg = Item("QuavetoTestEgg", 1);
            var multiplier = Setting<float>("Multiplier");
            var exclude = Setting<string>("Exclude");
            var overrides = Setting<string>("Overrides");
            var enabled = Setting<bool>("Enabled");
            var kept = (multiplier.Value, exclude.Value, overrides.Value, enabled.Value);
            try
            {
                exclude.Value = "QuavetoTestCoins";
                overrides.Value = "QuavetoTestStone:200, QuavetoTestSword:10, bad";
                multiplier.Value = 2.5f;
                Assert.Equal(125, wood.m_maxStackSize);
                Assert.Equal((50, 200), (coins.m_maxStackSize, stone.m_maxStackSize));
                Assert.Equal((1, 1), (sword.m_maxStackSize, egg.m_maxStackSize));
                // Applying again starts from the game's limits, not from the last result.
                multiplier.Value = 3f;
                Assert.Equal(150, wood.m_maxStackSize);
                // Off writes the game's limits back.
                enabled.Value = false;
                Assert.Equal((50, 50), (wood.m_maxStackSize, stone.m_maxStackSize));
            }
            finally
            {
                (multiplier.Value, exclude.Value, overrides.Value, enabled.Value) = kept;
            }
        }

        [Fact]
        public void LoadedStacksKeepTheirSizeOverTheLimit()
        {
            Item("QuavetoTestResin", 50);
            var saved = new ZPackage();
            saved.Write(1);
            saved.Write("QuavetoTestResin".GetStableHashCode());
            saved.Write(500);
            saved.Write(100f);
            saved.Write(0);
            saved.Write(0);
            saved.Write(false);
            saved.Write(1);
            saved.Write(0);
            saved.Write(0L);
            saved.Write("");
            saved.Write(0);
            saved.Write(0);
            saved.Write(false);
            var inventory = new Inventory("Test", null, 8, 4);
            inventory.Load(new ZPackage(saved.GetArray()));
            Assert.Equal(500, inventory.GetAllItems()[0].m_stack);
        }
    }
}

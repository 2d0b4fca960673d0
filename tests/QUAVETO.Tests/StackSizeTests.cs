/*
 * Checks the Stacks settings on items of the game's database. The multiplier, an exclude list and
 * overrides set the limits, while durable and single items keep theirs. Each change applies at
 * once and starts from the game's own limits, and turning the feature off restores them. A second
 * test loads a hand-written inventory package and checks that a saved stack keeps its count.
 */
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // [Stacks]: the stack limits of the game's items, and loaded stacks that keep their size.
    [Collection("mod")]
    public class StackSizeTests
    {
        public StackSizeTests() => Started.Ensure();

        private static ConfigEntry<T> Setting<T>(string key) => TestWorld.Setting<T>("Stacks", key);

        // An item of the game's item database.
        private static ItemDrop.ItemData.SharedData Item(string name) =>
            ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;

        [Fact]
        public void MultiplierAndOverridesSetLimitsButSkipExcludedDurableAndSingleItems()
        {
            var wood = Item("Wood");
            var coins = Item("Coins");
            var stone = Item("Stone");
            var sword = Item("KnifeSilver");
            var saddle = Item("SaddleLox");
            var multiplier = Setting<float>("Multiplier");
            var exclude = Setting<string>("Exclude");
            var overrides = Setting<string>("Overrides");
            var enabled = Setting<bool>("Enabled");
            var kept = (multiplier.Value, exclude.Value, overrides.Value, enabled.Value);
            try
            {
                exclude.Value = "Coins";
                overrides.Value = "Stone:200, KnifeSilver:10, bad";
                // Wood's 50 times 2.5 gives 125, excluded Coins stays at 50 and Stone takes its
                // override of 200; the malformed bad entry does not stop the others.
                multiplier.Value = 2.5f;
                Assert.Equal(125, wood.m_maxStackSize);
                Assert.Equal((50, 200), (coins.m_maxStackSize, stone.m_maxStackSize));
                // KnifeSilver keeps 1 despite its override of 10, and so does the saddle.
                Assert.Equal((1, 1), (sword.m_maxStackSize, saddle.m_maxStackSize));
                // Applying again starts from the game's limits, not from the last result.
                multiplier.Value = 3f;
                // 3 applied to 50 gives 150, whereas applied to the last 125 it would give 375.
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
            var saved = new ZPackage();
            saved.Write(1);
            saved.Write("Resin".GetStableHashCode());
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
            // The package is read back from its bytes, and the 500 written for Resin is the count
            // the assertion expects back.
            inventory.Load(new ZPackage(saved.GetArray()));
            Assert.Equal(500, inventory.GetAllItems()[0].m_stack);
        }
    }
}

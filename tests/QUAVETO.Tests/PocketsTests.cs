using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Pockets]: Haldor's extra inventory rows as one entry that comes back dearer each time.
    [Collection("mod")]
    public class PocketsTests : IDisposable
    {
        private readonly Trader _trader;

        public PocketsTests()
        {
            Started.Ensure();
            // Haldor's two vanilla rows, as the game lists them beside his goods.
            _trader = new GameObject("Haldor").AddComponent<Trader>();
            _trader.m_items.Add(new Trader.TradeItem { m_name = "Rows", m_price = 1000, m_incrementKey = "invrows", m_requiredGlobalKey = "defeated_dragon" });
            _trader.m_items.Add(new Trader.TradeItem { m_name = "Rows", m_price = 2000, m_incrementKey = "invrows", m_requiredGlobalKey = "defeated_queen" });
            _trader.m_items.Add(new Trader.TradeItem { m_name = "Hat", m_prefab = new GameObject("HelmetYule").AddComponent<ItemDrop>() });
        }

        public void Dispose()
        {
            ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
            UnityEngine.Object.Destroy(_trader.m_items[2].m_prefab.gameObject);
            UnityEngine.Object.Destroy(_trader.gameObject);
        }

        private static ConfigEntry<T> Setting<T>(string key) => TestWorld.Setting<T>("Pockets", key);

        [Fact]
        public void TheRowsBecomeOneEntryPricedByRowsBoughtOnceTheKeyIsSet()
        {
            // No key yet: no row at all, the goods stay.
            Assert.Equal(new[] { "Hat" }, _trader.GetAvailableItems().Select(i => i.m_name));

            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            var growth = Setting<float>("PriceGrowth");
            var max = Setting<int>("MaxPurchases");
            var kept = (growth.Value, max.Value);
            // Two rows bought already: the player's inventory is six rows high.
            var inventory = AccessTools.Field(typeof(Humanoid), "m_inventory");
            var own = inventory.GetValue(Player.m_localPlayer);
            inventory.SetValue(Player.m_localPlayer, new Inventory("Inventory", null, 8, 6));
            try
            {
                growth.Value = 3f;
                max.Value = 5;
                var entry = Assert.Single(_trader.GetAvailableItems(), i => i.m_prefab == null);
                Assert.Equal("Rows (3/5)", entry.m_name);
                Assert.Equal(9000, entry.m_price);
                // A limit already reached offers nothing more.
                max.Value = 2;
                Assert.DoesNotContain(_trader.GetAvailableItems(), i => i.m_prefab == null);
            }
            finally
            {
                inventory.SetValue(Player.m_localPlayer, own);
                (growth.Value, max.Value) = kept;
            }
        }
    }
}

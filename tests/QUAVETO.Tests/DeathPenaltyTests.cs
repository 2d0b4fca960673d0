using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // With the world's Hard death penalty the hotbar is kept with the gear; only the rest of the bag is lost when the player dies.
    [Collection("mod")]
    public class DeathPenaltyTests : IDisposable
    {
        private readonly List<ItemDrop.ItemData> _bag;

        public DeathPenaltyTests()
        {
            Started.Ensure();
            _bag = Player.m_localPlayer.GetInventory().GetAllItems().ToList();
        }

        public void Dispose()
        {
            var items = Player.m_localPlayer.GetInventory().GetAllItems();
            items.Clear();
            items.AddRange(_bag);
            foreach (var key in new[] { GlobalKeys.DeathDeleteUnequipped, GlobalKeys.DeathKeepEquip })
                ZoneSystem.instance.RemoveGlobalKey(key.ToString());
        }

        private static ItemDrop.ItemData Item(string name, int x, int y, bool equipped = false)
        {
            var item = new ItemDrop.ItemData { m_equipped = equipped };
            item.m_shared.m_name = name;
            Player.m_localPlayer.GetInventory().GetAllItems().Add(item);
            item.m_gridPos = new Vector2i(x, y);
            return item;
        }

        [Fact]
        public void HardKeepsTheHotbarButTheOtherModesAndTheBagFollowTheGame()
        {
            var inventory = Player.m_localPlayer.GetInventory();
            var hotbar = Item("QuavetoTestAxe", 7, 0);
            var bag = Item("QuavetoTestWood", 2, 1);
            var worn = Item("QuavetoTestHelmet", 3, 2, equipped: true);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.DeathDeleteUnequipped.ToString());
            TestWorld.PlayerDies()();
            Assert.Equal(new[] { true, false, true }, new[] { hotbar, bag, worn }.Select(inventory.ContainsItem));

            // With another penalty key too the mode is not Hard: the game takes the hotbar as well.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.DeathKeepEquip.ToString());
            TestWorld.PlayerDies()();
            Assert.False(inventory.ContainsItem(hotbar));
        }
    }
}

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The tank's talents as a character with ranks in them wears the tank amulet: Stone Skin's armor and Might of Magni's health.
    [Collection("mod")]
    public class TankTalentsTests : IDisposable
    {
        private readonly Dictionary<string, string> _data;
        private readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();

        public TankTalentsTests()
        {
            Started.Ensure();
            _data = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
        }

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            foreach (var item in _worn)
            {
                player.UnequipItem(item);
                player.GetInventory().GetAllItems().Remove(item);
            }
            Load(_data);
            // The worn class is looked at twice a second.
            Host.World.Step(30);
        }

        private static ConfigEntry<float> Setting(string key) =>
            (ConfigEntry<float>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Talents.Tank"), key)];

        // The character is loaded with this saved data, as the game loads it.
        private static void Load(Dictionary<string, string> data)
        {
            var package = new ZPackage();
            package.Write(data.Count);
            foreach (var pair in data)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
            package.SetPos(0);
            Player.m_localPlayer.Load(package);
        }

        private ItemDrop.ItemData Wear(string name, ItemDrop.ItemData.ItemType type, float armor = 0f)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_armor = armor;
            Player.m_localPlayer.GetInventory().GetAllItems().Add(item);
            Player.m_localPlayer.EquipItem(item);
            _worn.Add(item);
            return item;
        }

        // A tank with these talent ranks (node:rank), the amulet on.
        private void Tank(string ranks)
        {
            Load(new Dictionary<string, string>(_data) { ["quaveto_talents_Tank"] = ranks });
            Wear("$item_quaveto_class_tank", ItemDrop.ItemData.ItemType.Trinket);
            Host.World.Step(30);
        }

        [Fact]
        public void StoneSkinAddsArmorPerRankCappedByTheGearsAndAPercentOfIt()
        {
            var player = Player.m_localPlayer;
            Wear("QuavetoTestChest", ItemDrop.ItemData.ItemType.Chest, 40f);
            Assert.Equal(40f, player.GetBodyArmor());
            var (perRank, cap, percent) = (Setting("StoneSkinArmor"), Setting("StoneSkinArmorCapPercent"), Setting("StoneSkinPercent"));
            var kept = (perRank.Value, cap.Value, percent.Value);
            try
            {
                (perRank.Value, cap.Value, percent.Value) = (8f, 50f, 5f);
                Tank("L1:2");
                // 8 a rank, 16 under the cap of 20, and 5% of 40 a rank.
                Assert.Equal(40f + 16f + 4f, player.GetBodyArmor());
                perRank.Value = 25f;
                Assert.Equal(40f + 20f + 4f, player.GetBodyArmor());
            }
            finally
            {
                (perRank.Value, cap.Value, percent.Value) = kept;
            }
        }

        [Fact]
        public void MightOfMagniRaisesMaxHealthPerRank()
        {
            var player = Player.m_localPlayer;
            var health = Setting("MagniMightHealth");
            float kept = health.Value;
            try
            {
                health.Value = 30f;
                Tank("");
                float plain = player.GetMaxHealth();
                Tank("R2:2");
                Assert.Equal(plain + 60f, player.GetMaxHealth(), 3);
            }
            finally
            {
                health.Value = kept;
            }
        }
    }
}

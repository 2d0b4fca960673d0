using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The swordsman's talents as a character with ranks in them wears the swordsman amulet: Steel Grip's block and Battle Hardening's damage.
    [Collection("mod")]
    public class SwordsmanTalentsTests : IDisposable
    {
        private readonly Dictionary<string, string> _data;
        private readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();

        public SwordsmanTalentsTests()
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
            (ConfigEntry<float>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Talents.Swordsman"), key)];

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

        // A swordsman with these talent ranks (node:rank), the amulet on.
        private void Swordsman(string ranks)
        {
            Load(new Dictionary<string, string>(_data) { ["quaveto_talents_Swordsman"] = ranks });
            Wear("$item_quaveto_class_swordsman", ItemDrop.ItemData.ItemType.Trinket);
            Host.World.Step(30);
        }

        [Fact]
        public void SteelGripRaisesTheBlockPowerOfWornGearPerRank()
        {
            var shield = Wear("QuavetoTestShield", ItemDrop.ItemData.ItemType.Shield);
            shield.m_shared.m_blockPower = 40f;
            var carried = new ItemDrop.ItemData();
            carried.m_shared.m_blockPower = 40f;
            var percent = Setting("SteelGripBlockPercent");
            float kept = percent.Value;
            try
            {
                percent.Value = 15f;
                Swordsman("R2:2");
                Assert.Equal(52f, shield.GetBlockPower(0f), 3);
                Assert.Equal(40f, carried.GetBlockPower(0f), 3);
            }
            finally
            {
                percent.Value = kept;
            }
        }

        [Fact]
        public void BattleHardeningRaisesTheClassWeaponsDamagePerRank()
        {
            var percent = Setting("BattleHardeningPercent");
            float kept = percent.Value;
            try
            {
                percent.Value = 5f;
                Swordsman("C4:2");
                HitData Swing(Skills.SkillType skill)
                {
                    var hit = new HitData();
                    hit.m_damage.m_slash = 100f;
                    Player.m_localPlayer.GetSEMan().ModifyAttack(skill, ref hit);
                    return hit;
                }
                Assert.Equal(110f, Swing(Skills.SkillType.Swords).m_damage.m_slash, 3);
                Assert.Equal(100f, Swing(Skills.SkillType.Spears).m_damage.m_slash, 3);
            }
            finally
            {
                percent.Value = kept;
            }
        }
    }
}

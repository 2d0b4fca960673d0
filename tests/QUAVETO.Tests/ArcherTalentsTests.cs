using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // The archer's talents as a character with ranks in them wears the archer amulet: Second Wind's cheaper bow draw.
    [Collection("mod")]
    public class ArcherTalentsTests : IDisposable
    {
        private readonly Dictionary<string, string> _data;
        private ItemDrop.ItemData _amulet;

        public ArcherTalentsTests()
        {
            Started.Ensure();
            _data = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
        }

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            if (_amulet != null)
            {
                player.UnequipItem(_amulet);
                player.GetInventory().GetAllItems().Remove(_amulet);
            }
            Load(_data);
            // The worn class is looked at twice a second.
            Host.World.Step(30);
        }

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

        // An archer with these talent ranks (node:rank), the amulet on.
        private void Archer(string ranks)
        {
            Load(new Dictionary<string, string>(_data) { ["quaveto_talents_Archer"] = ranks });
            _amulet = new ItemDrop.ItemData();
            _amulet.m_shared.m_name = "$item_quaveto_class_archer";
            _amulet.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
            Player.m_localPlayer.GetInventory().GetAllItems().Add(_amulet);
            Player.m_localPlayer.EquipItem(_amulet);
            Host.World.Step(30);
        }

        [Fact]
        public void SecondWindCutsTheBowsDrawStaminaByItsPercentPerRank()
        {
            var bow = new ItemDrop.ItemData();
            bow.m_shared.m_skillType = Skills.SkillType.Bows;
            bow.m_shared.m_attack.m_drawStaminaDrain = 10f;
            var percent = (ConfigEntry<float>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Talents.Archer"), "SecondWindPercent")];
            float kept = percent.Value;
            percent.Value = 20f;
            try
            {
                Assert.Equal(10f, bow.GetDrawStaminaDrain());
                Archer("C4:2");
                Assert.Equal(6f, bow.GetDrawStaminaDrain(), 3);
            }
            finally
            {
                percent.Value = kept;
            }
        }
    }
}

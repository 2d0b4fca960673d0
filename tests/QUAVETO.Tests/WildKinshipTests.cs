using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // Wild Kinship: the Taming bonus while the beastmaster's amulet is worn.
    [Collection("mod")]
    public class WildKinshipTests : IDisposable
    {
        private readonly ItemDrop.ItemData _amulet = new ItemDrop.ItemData { m_equipped = true, m_quality = 1 };
        private readonly List<(ConfigEntryBase Entry, object Value)> _kept = new List<(ConfigEntryBase, object)>();

        public WildKinshipTests()
        {
            Started.Ensure();
            _amulet.m_shared.m_name = Abilities.Classes.First(c => c.Passive is WildKinship).NameToken;
        }

        public void Dispose()
        {
            Player.m_localPlayer.GetInventory().GetAllItems().Remove(_amulet);
            foreach (var (entry, value) in _kept) entry.BoxedValue = value;
        }

        private void Set(string section, string key, object value)
        {
            var entry = Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map(section), key)];
            _kept.Add((entry, entry.BoxedValue));
            entry.BoxedValue = value;
        }

        // A skill's level as the game works it out with the player's effects.
        private static float Level(Skills.SkillType skill)
        {
            float level = 5f;
            Player.m_localPlayer.GetSEMan().ModifySkillLevel(skill, ref level);
            return level;
        }

        [Fact]
        public void TheWornAmuletRaisesTamingOnly()
        {
            // The amulet's own passive, open without levels and with the talent trees off.
            Set("Levels", "Enabled", false);
            Set("Talents", "Enabled", false);
            Set("Abilities.Beastmaster", "PassiveTamingSkill", 15f);
            Assert.Equal(5f, Level(BeastTaming.Skill));
            Player.m_localPlayer.GetInventory().GetAllItems().Add(_amulet);
            Assert.Equal(20f, Level(BeastTaming.Skill));
            Assert.Equal(5f, Level(Skills.SkillType.Swords));
        }
    }
}

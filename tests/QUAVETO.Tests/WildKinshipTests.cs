using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // Wild Kinship: the Taming bonus while the beastmaster's amulet is worn.
    [Collection("mod")]
    public class WildKinshipTests : IDisposable
    {
        private readonly ItemDrop.ItemData _amulet = new ItemDrop.ItemData { m_equipped = true, m_quality = 1 };
        private readonly List<Action> _undo = new List<Action>();

        public WildKinshipTests()
        {
            Started.Ensure();
            _amulet.m_shared.m_name = Abilities.Classes.First(c => c.Passive is WildKinship).NameToken;
        }

        public void Dispose()
        {
            Player.m_localPlayer.GetInventory().GetAllItems().Remove(_amulet);
            TestWorld.Undo(_undo);
        }

        private void Set(string section, string key, object value) => _undo.Add(TestWorld.Set(section, key, value));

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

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

        // A skill's level as the player's skills show it.
        private static float Level(Skills.SkillType skill) => Player.m_localPlayer.GetSkillLevel(skill);

        [Fact]
        public void TheWornAmuletRaisesTamingOnly()
        {
            // The amulet's own passive, open without levels and with the talent trees off.
            Set("Levels", "Enabled", false);
            Set("Talents", "Enabled", false);
            Set("Abilities.Beastmaster", "PassiveTamingSkill", 15f);
            float taming = Level(BeastTaming.Skill), swords = Level(Skills.SkillType.Swords);
            Player.m_localPlayer.GetInventory().GetAllItems().Add(_amulet);
            Assert.Equal(taming + 15f, Level(BeastTaming.Skill));
            Assert.Equal(swords, Level(Skills.SkillType.Swords));
        }
    }
}

using System;
using System.Collections.Generic;
using Xunit;

namespace QUAVETO.Tests
{
    // A worn class amulet's bonus: the necromancer's max eitr, by the amulet's level, while WornBonuses is on, and its skill level.
    [Collection("mod")]
    public class AmuletBonusTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();

        public AmuletBonusTests() => Started.Ensure();

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            // The bonus is looked at again twice a second.
            Host.World.Step(30);
        }

        private void Set<T>(string section, string key, T value) => _undo.Add(TestWorld.Set(section, key, value));

        // The necromancer's amulet of this level, worn by the player.
        private void Wear(int quality) => TestWorld.WearAmulet(_undo, "necromancer", quality);

        private static float MaxEitr()
        {
            Host.World.Step(30);
            return TestWorld.MaxEitr();
        }

        [Fact]
        public void TheNecromancersAmuletAddsMaxEitrByItsLevelWhileWorn()
        {
            // The necromancer class is off by default.
            Set("Abilities.Necromancer", "Enabled", true);
            Set("Abilities.Necromancer", "WornEitr", 20f);
            Set("Abilities.Necromancer", "WornEitrPerLevel", 10f);
            Set("Abilities.Necromancer", "PassiveEitr", 0f);
            var wornBonuses = TestWorld.Setting<bool>("Abilities", "WornBonuses");
            Set("Abilities", "WornBonuses", true);
            float bare = MaxEitr();
            Wear(3);
            // 20 at level 1 and 10 for each level above.
            Assert.Equal(bare + 40f, MaxEitr(), 3);
            wornBonuses.Value = false;
            Assert.Equal(bare, MaxEitr(), 3);
        }

        [Fact]
        public void TheWornAmuletRaisesItsClassesSkillLevel()
        {
            Set("Abilities.Necromancer", "Enabled", true);
            Set("Abilities.Necromancer", "WornSkill", 12f);
            Set("Abilities", "WornBonuses", true);
            var player = Player.m_localPlayer;
            float bare = player.GetSkillLevel(Skills.SkillType.Knives);
            Wear(1);
            // The bonus is looked at twice a second.
            Host.World.Step(30);
            Assert.Equal(bare + 12f, player.GetSkillLevel(Skills.SkillType.Knives), 3);
        }
    }
}

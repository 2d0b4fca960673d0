using System;
using System.Collections.Generic;
using Xunit;

namespace QUAVETO.Tests
{
    // The necromancer's passive Soul Harvest: more max eitr and health regeneration while the amulet is worn.
    [Collection("mod")]
    public class SoulHarvestTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();

        public SoulHarvestTests()
        {
            Started.Ensure();
            // Only the passive's share: no worn-amulet bonus, and with Levels off every passive is open.
            Set("Abilities", "WornBonuses", false);
            Set("Levels", "Enabled", false);
        }

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            Host.World.Step(30);
        }

        private void Set<T>(string section, string key, T value) => _undo.Add(TestWorld.Set(section, key, value));

        private ItemDrop.ItemData Wear() => TestWorld.WearAmulet(_undo, "necromancer");

        private static float Regen()
        {
            float multiplier = 1f;
            Player.m_localPlayer.GetSEMan().ModifyHealthRegen(ref multiplier);
            return multiplier;
        }

        [Fact]
        public void TheWornNecromancersAmuletGivesEitrAndFasterHealthRegen()
        {
            // The necromancer class is off by default.
            Set("Abilities.Necromancer", "Enabled", true);
            Set("Abilities.Necromancer", "PassiveEitr", 30f);
            Set("Abilities.Necromancer", "PassiveHealthRegen", 25f);
            float bare = TestWorld.MaxEitr(), regen = Regen();
            var amulet = Wear();
            Assert.Equal(bare + 30f, TestWorld.MaxEitr(), 3);
            Assert.Equal(regen + 0.25f, Regen(), 3);
            amulet.m_equipped = false;
            Assert.Equal(bare, TestWorld.MaxEitr(), 3);
        }
    }
}

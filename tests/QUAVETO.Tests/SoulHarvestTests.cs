using System;
using System.Collections.Generic;
using BepInEx.Configuration;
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
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            Host.World.Step(30);
        }

        private void Set<T>(string section, string key, T value)
        {
            var entry = (ConfigEntry<T>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map(section), key)];
            T before = entry.Value;
            entry.Value = value;
            _undo.Add(() => entry.Value = before);
        }

        private ItemDrop.ItemData Wear()
        {
            var amulet = new ItemDrop.ItemData { m_quality = 1, m_equipped = true };
            amulet.m_shared.m_name = "$item_quaveto_class_necromancer";
            var inventory = Player.m_localPlayer.GetInventory();
            inventory.AddItem(amulet);
            _undo.Add(() => inventory.GetAllItems().Remove(amulet));
            return amulet;
        }

        private static float MaxEitr()
        {
            Player.m_localPlayer.GetTotalFoodValue(out _, out _, out float eitr);
            return eitr;
        }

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
            float bare = MaxEitr(), regen = Regen();
            var amulet = Wear();
            Assert.Equal(bare + 30f, MaxEitr(), 3);
            Assert.Equal(regen + 0.25f, Regen(), 3);
            amulet.m_equipped = false;
            Assert.Equal(bare, MaxEitr(), 3);
        }
    }
}

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // A worn class amulet's bonus: the necromancer's max eitr, by the amulet's level, while WornBonuses is on.
    [Collection("mod")]
    public class AmuletBonusTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();

        public AmuletBonusTests() => Started.Ensure();

        public void Dispose()
        {
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            // The bonus is looked at again twice a second.
            Host.World.Step(30);
        }

        private void Set<T>(string section, string key, T value)
        {
            var entry = (ConfigEntry<T>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map(section), key)];
            T before = entry.Value;
            entry.Value = value;
            _undo.Add(() => entry.Value = before);
        }

        // The necromancer's amulet of this level, worn by the player.
        private void Wear(int quality)
        {
            var amulet = new ItemDrop.ItemData { m_quality = quality, m_equipped = true };
            amulet.m_shared.m_name = "$item_quaveto_class_necromancer";
            var inventory = Player.m_localPlayer.GetInventory();
            inventory.AddItem(amulet);
            _undo.Add(() => inventory.GetAllItems().Remove(amulet));
        }

        private static float MaxEitr()
        {
            Host.World.Step(30);
            Player.m_localPlayer.GetTotalFoodValue(out _, out _, out float eitr);
            return eitr;
        }

        [Fact]
        public void TheNecromancersAmuletAddsMaxEitrByItsLevelWhileWorn()
        {
            // The necromancer class is off by default.
            Set("Abilities.Necromancer", "Enabled", true);
            Set("Abilities.Necromancer", "WornEitr", 20f);
            Set("Abilities.Necromancer", "WornEitrPerLevel", 10f);
            Set("Abilities.Necromancer", "PassiveEitr", 0f);
            var wornBonuses = (ConfigEntry<bool>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Abilities"), "WornBonuses")];
            Set("Abilities", "WornBonuses", true);
            float bare = MaxEitr();
            Wear(3);
            // 20 at level 1 and 10 for each level above.
            Assert.Equal(bare + 40f, MaxEitr(), 3);
            wornBonuses.Value = false;
            Assert.Equal(bare, MaxEitr(), 3);
        }
    }
}

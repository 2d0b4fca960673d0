using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The necromancer's Rift of Helheim lets its bombers out one at a time, at its interval, up to its count; cast from the bar, it
    // costs eitr, which comes back with time.
    [Collection("mod")]
    public class RiftOfHelheimTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();
        private readonly HashSet<Character> _before = new HashSet<Character>();

        public RiftOfHelheimTests() => Started.Ensure();

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            foreach (var character in Character.GetAllCharacters().Where(c => !_before.Contains(c)).ToList())
                ZNetScene.instance.Destroy(character.gameObject);
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("Abilities.Necromancer", key, value));

        private int Bombers() => Character.GetAllCharacters().Count(c => !_before.Contains(c) && c.GetComponent<Bomber>() != null);

        [Fact]
        public void TheRiftReleasesItsBombersOneAnIntervalUpToItsCount()
        {
            Set("RiftBombers", 3);
            Set("RiftInterval", 1f);
            _before.UnionWith(Character.GetAllCharacters());
            var rift = Abilities.Classes.SelectMany(c => c.Pool).OfType<RiftOfHelheim>().Single();

            Assert.True(rift.Activate(Player.m_localPlayer));
            Host.World.Step();
            Assert.Equal(1, Bombers());
            Host.World.Step(45);
            Assert.Equal(1, Bombers());
            Host.World.Step(10);
            Assert.Equal(2, Bombers());
            Host.World.Step(150);
            Assert.Equal(3, Bombers());
        }

        [Fact]
        public void TheRiftIsCastFromTheBarAgainOnceItsCooldownIsOverAndItsEitrBack()
        {
            _before.UnionWith(Character.GetAllCharacters());
            Set("Enabled", true);
            Set("RiftBombers", 1);
            Set("RiftOfHelheimCost", 0f);
            Set("RiftOfHelheimHealthCostPercent", 0f);
            Set("PassiveEitr", 10f);
            // With levels off, the passive's eitr is open.
            _undo.Add(TestWorld.Set("Levels", "Enabled", false));
            // The rift is the necromancer's ultimate.
            _undo.Add(TestWorld.Set("Abilities", "UltimateCooldown", 2f));
            _undo.Add(TestWorld.Set("Abilities", "WornBonuses", false));
            var player = Player.m_localPlayer;
            TestWorld.WearAmulet(_undo, "necromancer");
            var knife = TestWorld.Wear("$item_knifetest", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives);
            _undo.Add(() =>
            {
                player.UnequipItem(knife);
                player.GetInventory().RemoveItem(knife);
            });
            // A cast takes all the eitr the player can hold.
            Host.World.Step();
            Set("RiftOfHelheimEitrCost", player.GetMaxEitr());
            Assert.True(player.GetMaxEitr() > 0f);

            // The eitr fills up with time; the third key of the necromancer's amulet opens the rift.
            var key = TestWorld.Setting<KeyCode>("Abilities", "Key3").Value;
            Host.World.Step(50 * (int)player.GetMaxEitr());
            TestWorld.Press(key);
            Host.World.Step();
            Assert.Equal(1, Bombers());
            // Past the cooldown, but with too little eitr back.
            Host.World.Step(150);
            TestWorld.Press(key);
            Host.World.Step();
            Assert.Equal(1, Bombers());
            Host.World.Step(50 * (int)player.GetMaxEitr());
            TestWorld.Press(key);
            Host.World.Step();
            Assert.Equal(2, Bombers());
        }
    }
}

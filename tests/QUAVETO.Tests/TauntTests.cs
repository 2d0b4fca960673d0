/*
 * Checks Taunt on monsters built from bare MonsterAI and Humanoid components. While the taunt
 * lasts, a taunted monster's target is pulled back to the tank; afterwards the monster keeps
 * whatever target it is given. A second test checks the talent heal tick by tick. KeepHealth
 * records an undo that removes the regen effect and restores health, and Dispose runs the undo
 * actions and destroys the monsters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The tank's Taunt: the taunted enemy keeps to the tank while the effect lasts, and the tank heals in ticks.
    [Collection("mod")]
    public class TauntTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public TauntTests() => Started.Ensure();

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        private void Set<T>(string section, string key, T value) => _undo.Add(TestWorld.Set(section, key, value));

        // A monster this far ahead of the player.
        private Character Monster(float ahead)
        {
            var go = new GameObject("Greydwarf");
            _made.Add(go);
            go.transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 0f, ahead);
            go.AddComponent<ZNetView>();
            go.AddComponent<MonsterAI>();
            var monster = go.AddComponent<Humanoid>();
            monster.m_faction = Character.Faction.AnimalsVeg;
            // One step runs before the monster is handed back for use.
            Host.World.Step();
            return monster;
        }

        private static Taunt Taunt => Abilities.Classes.SelectMany(c => c.Pool).OfType<Taunt>().Single();

        // The tank's health and heal put back as they were.
        private void KeepHealth(Player player)
        {
            float max = player.GetMaxHealth(), health = player.GetHealth();
            _undo.Add(() =>
            {
                player.GetSEMan().RemoveStatusEffect("SE_QUAVETO_TauntRegen".GetStableHashCode(), true);
                // Max health goes back before health, so the kept health is not set while the
                // test's max of 25 still holds.
                player.SetMaxHealth(max);
                player.SetHealth(health);
            });
        }

        [Fact]
        public void ATauntedMonsterKeepsToTheTankUntilTheEffectEnds()
        {
            Set("Abilities.Tank", "TauntSeconds", 2f);
            var player = Player.m_localPlayer;
            KeepHealth(player);
            var monster = Monster(6f);
            var other = Monster(8f);
            var ai = monster.GetComponent<MonsterAI>();
            Assert.True(Taunt.Activate(player));
            ai.m_targetCreature = other;
            // At 50 steps a second, 25 steps is half a second, well inside the 2-second taunt.
            Host.World.Step(25);
            Assert.Same(player, ai.m_targetCreature);

            // 125 steps in all is 2.5 seconds, past the taunt's end, so the monster may now keep
            // another target.
            Host.World.Step(100);
            ai.m_targetCreature = other;
            Host.World.Step(25);
            Assert.Same(other, ai.m_targetCreature);
        }

        [Fact]
        public void TauntingHealsTheTankEveryIntervalForItsSeconds()
        {
            // The tank plays by its talent tree: 40% of max health over 6 s, every 3 s.
            Set("Talents.Tank", "TauntHealPercent", 40f);
            Set("Talents.Tank", "TauntHealSeconds", 6f);
            Set("Talents.Tank", "TauntHealInterval", 3f);
            var player = Player.m_localPlayer;
            Monster(6f);
            KeepHealth(player);
            player.SetMaxHealth(25f);
            player.SetHealth(1f);
            Assert.True(Taunt.Activate(player));
            // 40% of 25 max health is 10, paid in two ticks of 5 at 3 and 6 seconds. At 145 steps
            // (2.9 s) nothing has come yet, at 155 (3.1 s) health is 6, and at 455 (9.1 s) it is
            // 11, with no tick after the 6 seconds.
            Host.World.Step(145);
            Assert.Equal(1f, player.GetHealth(), 3);
            Host.World.Step(10);
            Assert.Equal(6f, player.GetHealth(), 3);
            Host.World.Step(300);
            Assert.Equal(11f, player.GetHealth(), 3);
        }
    }
}

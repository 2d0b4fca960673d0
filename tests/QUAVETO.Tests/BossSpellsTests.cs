using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [BossAbilities] and a boss's Abilities: a boss that has the player as its target casts each spell on its cooldown, which
    // starts with the fight.
    [Collection("mod")]
    public class BossSpellsTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();
        private readonly List<GameObject> _made = new List<GameObject>();

        public BossSpellsTests() => Started.Ensure();

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            TestWorld.UndoAndDestroy(_undo, _made);
            player.SetHealth(player.GetMaxHealth());
        }

        private void Set(string section, string key, object value) => _undo.Add(TestWorld.Set(section, key, value));

        [Fact]
        public void ABossStrikesItsTargetWithLightningEachTimeItsCooldownRunsOut()
        {
            Set("Bosses.Eikthyr", "Abilities", "Lightning:5");
            Set("BossAbilities", "ChargeSeconds", 0f);
            Set("BossAbilities", "CastGap", 0f);
            Set("BossAbilities", "LightningDamage", "10");
            Set("BossAbilities", "LightningStrikes", 1);
            Set("BossAbilities", "LightningInterval", 0.5f);
            // A world past its first half minute: a fight stamp of none reads as long ago.
            while (ZNet.instance.GetTimeSeconds() < 31) Host.World.Step(50);
            var player = Player.m_localPlayer;
            var boss = TestWorld.Creature("Eikthyr", player.transform.position + new Vector3(0f, 0f, 8f));
            _made.Add(boss.gameObject);
            // The boss has seen the player: its brain has him as its target.
            boss.GetComponent<MonsterAI>().m_targetCreature = player;

            // The times (in seconds from now) at which the player is hurt.
            var hurt = new List<float>();
            player.SetHealth(player.GetMaxHealth());
            for (int frame = 1; frame <= 800 && hurt.Count < 2; frame++)
            {
                Host.World.Step();
                if (player.GetHealth() < player.GetMaxHealth()) hurt.Add(frame * 0.02f);
                player.SetHealth(player.GetMaxHealth());
            }
            Assert.Equal(2, hurt.Count);
            // The boss looks 2 s after it wakes and opens the fight with the spell's 5 s cooldown; it looks again each second, and
            // the bolt falls half a second after the cast.
            Assert.InRange(hurt[0], 7.5f, 8.6f);
            Assert.InRange(hurt[1] - hurt[0], 5f, 6.1f);
        }
    }
}

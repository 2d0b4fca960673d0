/*
 * Writes a level and a set of learnt nodes into the local player's custom data, reloads the level
 * state, and checks the effects through the game's own Heal and ApplyDamage. The constructor
 * copies the custom data and Dispose writes the copy back, so the level and tree a test sets do
 * not outlast it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Xunit;

namespace QUAVETO.Tests
{
    // The effects of the level tree's skills on the local player.
    [Collection("mod")]
    public class LevelPerksTests : IDisposable
    {
        private readonly Dictionary<string, string> _kept;

        public LevelPerksTests()
        {
            Started.Ensure();
            _kept = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
        }

        public void Dispose() => TestWorld.PutBackData(_kept);

        // The character's level and learnt skills, as its saved data holds them.
        private static void Learnt(string ranks)
        {
            var data = Player.m_localPlayer.m_customData;
            data[Levels.KeyLevel] = "200";
            data[Levels.KeyTree] = ranks;
            TestWorld.ReloadLevels();
        }

        [Fact]
        public void HealingIsStrongerByTheVanaheimSkill()
        {
            var player = Player.m_localPlayer;
            float health = player.GetHealth();
            Learnt("v1:2");
            try
            {
                player.SetHealth(1f);
                player.Heal(10f);
                // Rank 2 of v1 multiplies a heal of 10 by 1 + 2 × Per / 100: with a Per of 10,
                // health goes from 1 to 13.
                Assert.Equal(1f + 10f * (1f + 2 * LevelTree.Find("v1").Per / 100f), player.GetHealth(), 2);
            }
            finally
            {
                player.SetHealth(health);
            }
        }

        [Fact]
        public void GatesOfHelLeaveOneHealthOnALethalHitAndThenShutOutHits()
        {
            var player = Player.m_localPlayer;
            float health = player.GetHealth();
            Learnt("h1:1,hk:1");
            try
            {
                player.SetHealth(30f);
                // 500 blunt against 30 health would kill, but the skill leaves 1.
                player.ApplyDamage(new HitData { m_damage = { m_blunt = 500f } }, false, false, HitData.DamageModifier.Normal);
                Assert.False(player.IsDead());
                Assert.Equal(1f, player.GetHealth(), 2);
                player.ApplyDamage(new HitData { m_damage = { m_blunt = 500f } }, false, false, HitData.DamageModifier.Normal);
                // A second lethal hit changes nothing, so health stays at 1.
                Assert.Equal(1f, player.GetHealth(), 2);
            }
            finally
            {
                // m_dead is private and is cleared through Traverse so the player is alive for
                // later tests.
                Traverse.Create(player).Field("m_dead").SetValue(false);
                player.SetHealth(health);
            }
        }
    }
}

/*
 * Spawns Eikthyr and changes its section's ResistPercent and SpeedPercent, then checks damage
 * taken and run speed against the measured or prefab values. Each changed setting is restored in
 * finally, and Dispose destroys the spawned bosses.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // A boss's own section sets its speed from the prefab's and takes a share off every hit it gets.
    [Collection("mod")]
    public class BossTuningTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public BossTuningTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
        }

        private static ConfigEntry<int> Setting(string key) => TestWorld.Setting<int>("Bosses.Eikthyr", key);

        private Humanoid Boss()
        {
            var boss = TestWorld.Creature("Eikthyr");
            _made.Add(boss.gameObject);
            return boss;
        }

        // The health a hit of 100 blunt takes from the boss.
        private static float Taken(Character boss)
        {
            // Health is reset high before each hit, so one hit never kills and the loss can be
            // measured as a difference.
            boss.SetHealth(100000f);
            var hit = new HitData();
            hit.m_damage.m_blunt = 100f;
            boss.Damage(hit);
            return 100000f - boss.GetHealth();
        }

        [Fact]
        public void ResistPercentTakesItsShareOffEveryHitUpToNinety()
        {
            var resist = Setting("ResistPercent");
            int kept = resist.Value;
            var boss = Boss();
            try
            {
                resist.Value = 0;
                // The baseline is measured rather than assumed to be 100, so whatever else the
                // boss does to the hit cancels out in the ratios.
                float plain = Taken(boss);
                resist.Value = 30;
                // A 30 percent resist leaves 70 percent; a baseline of 100 would give 70.
                Assert.Equal(plain * 0.7f, Taken(boss), 2);
                resist.Value = 100;
                // A resist of 100 is held at 90, so a tenth still gets through.
                Assert.Equal(plain * 0.1f, Taken(boss), 2);
            }
            finally
            {
                resist.Value = kept;
            }
        }

        [Fact]
        public void SpeedPercentScalesThePrefabsSpeedsAndALiveChangeReachesLoadedBosses()
        {
            float run = ZNetScene.instance.GetPrefab("Eikthyr").GetComponent<Humanoid>().m_runSpeed;
            var speed = Setting("SpeedPercent");
            int kept = speed.Value;
            try
            {
                speed.Value = 150;
                // The boss is spawned after the change, so it starts at 1.5 times the prefab's run
                // speed.
                var boss = Boss();
                Assert.Equal(run * 1.5f, boss.m_runSpeed, 3);
                // Setting 100 again reaches the boss already in the world.
                speed.Value = 100;
                Assert.Equal(run, boss.m_runSpeed, 3);
            }
            finally
            {
                speed.Value = kept;
            }
        }
    }
}

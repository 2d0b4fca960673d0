/*
 * Makes bosses under the Easy preset with BossStars at 3 and checks their level with boss stars on
 * and off. The preset, BossStars and the on switch are set back afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Bosses get the preset's fixed BossStars (the reference preset here), or stay at the game's level when boss stars are off.
    [Collection("mod")]
    public class StarTiersTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public StarTiersTests() => Started.Ensure();

        public void Dispose()
        {
            // The null check skips bosses that are already destroyed.
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
        }

        private Humanoid Boss(string name)
        {
            var boss = TestWorld.Creature(name, boss: true);
            _made.Add(boss.gameObject);
            return boss;
        }

        [Fact]
        public void BossesTakeThePresetsBossStarsUnlessTheyAreOff()
        {
            var preset = StarTiers.Preset.Value;
            var stars = TestWorld.Setting<int>("Difficulty.Easy", "BossStars");
            var on = TestWorld.Setting<bool>("Bosses", "StarsEnabled");
            int keptStars = stars.Value;
            StarTiers.Preset.Value = DifficultyPreset.Easy;
            stars.Value = 3;
            try
            {
                // Level is stars plus one, so 3 BossStars give Eikthyr level 4.
                Assert.Equal(4, Boss("Eikthyr").GetLevel());
                on.Value = false;
                // With StarsEnabled off, gd_king keeps the level of 1.
                Assert.Equal(1, Boss("gd_king").GetLevel());
            }
            finally
            {
                // The switch goes back to true, not to a kept value.
                on.Value = true;
                stars.Value = keptStars;
                StarTiers.Preset.Value = preset;
            }
        }
    }
}

/*
 * Tests that the mod's GlowPercent setting scales the glow the game gives gear above its
 * maxQuality, while the colour stays that of the game's unscaled intensity. The setting is kept in
 * the constructor and restored in Dispose, which also destroys the sword object.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The aura of gear above its normal maximum, at a share of the game's strength but with the level's colour.
    [Collection("mod")]
    public class ItemGlowTests : IDisposable
    {
        private readonly GameObject _sword = new GameObject("SwordIron");
        private readonly ConfigEntry<float> _percent;
        private readonly float _kept;

        public ItemGlowTests()
        {
            Started.Ensure();
            _percent = TestWorld.Setting<float>("ForgeOfPotential", "GlowPercent");
            _kept = _percent.Value;
        }

        public void Dispose()
        {
            _percent.Value = _kept;
            UnityEngine.Object.Destroy(_sword);
        }

        [Fact]
        public void GlowTakesTheShareAndTheColourStaysTheLevels()
        {
            var scaler = _sword.AddComponent<ParticleIntensityScaler>();
            scaler.maxQuality = 4;
            scaler.itemDropLevelMultiplier = 0.5f;
            // Half of the game's intensity of 2 gives 1, yet the colour looked up for that
            // intensity still has a red of 2, which is level 6's colour.
            _percent.Value = 50f;
            // The game's intensity at level 6 is 1 + 2 x 0.5 = 2.
            scaler.SetQuality(6);
            Assert.Equal(1f, scaler.intensity, 3);
            Assert.Equal(2f, scaler.EvaluateIntensityColor(scaler.intensity).r, 3);
            // Changing the percent alone moves the intensity to 25% of 2, without SetQuality being
            // called again.
            _percent.Value = 25f;
            Assert.Equal(0.5f, scaler.intensity, 3);
            // Level 4 equals maxQuality, so the gear is not above its maximum and gets no glow.
            scaler.SetQuality(4);
            Assert.Equal(0f, scaler.intensity);
        }
    }
}

/*
 * Sets Blade Dance to 3 seconds and 20 percent, casts it from the shared ability pool, and steps
 * the world to watch the effect run out. Both settings and the effect are undone in Dispose
 * through the recorded actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // A timed self-buff, shown by the swordsman's Blade Dance: its effect on the player for its seconds, with its speed.
    [Collection("mod")]
    public class BuffAbilitiesTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();

        public BuffAbilitiesTests() => Started.Ensure();

        public void Dispose() => TestWorld.Undo(_undo);

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("Abilities.Swordsman", key, value));

        [Fact]
        public void BladeDanceSpeedsThePlayerUpForItsSeconds()
        {
            Set("BladeDanceSeconds", 3f);
            Set("BladeDanceSpeedPercent", 20f);
            var player = Player.m_localPlayer;
            var seman = player.GetSEMan();
            int hash = "SE_QUAVETO_BladeDance".GetStableHashCode();
            var dance = Abilities.Classes.SelectMany(c => c.Pool).OfType<BladeDance>().Single();
            // Removing the effect is recorded too, so Dispose clears it even if an assertion fails
            // first.
            _undo.Add(() => seman.RemoveStatusEffect(hash, true));

            Assert.True(dance.Activate(player));
            var effect = (SE_Stats)seman.GetStatusEffect(hash);
            // 20 percent gives a speed modifier of 0.2.
            Assert.Equal(0.2f, effect.m_speedModifier, 3);
            // The effect is still present after 145 steps and gone after 155, which places its end
            // between those two counts.
            Host.World.Step(145);
            Assert.True(seman.HaveStatusEffect(hash));
            Host.World.Step(10);
            Assert.False(seman.HaveStatusEffect(hash));
        }
    }
}

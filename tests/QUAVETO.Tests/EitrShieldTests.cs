/*
 * Activates the mage's EitrShield ability on the local player and reads the remaining time of its
 * status effect, checking that a cast lasts EitrShieldSeconds and that a recast starts the full
 * time again.
 */
using System;
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // The mage's Eitr Shield: the Staff of Protection's shield for the set seconds; a new cast puts up a fresh one.
    [Collection("mod")]
    public class EitrShieldTests : IDisposable
    {
        /// <summary>
        /// The status effect is looked up and removed by the stable hash of its name.
        /// </summary>
        private static readonly int Hash = "SE_QUAVETO_EitrShield".GetStableHashCode();

        public EitrShieldTests() => Started.Ensure();

        public void Dispose()
        {
            // Removes the shield after each test so it does not stay on the shared local player.
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect(Hash, true);
        }

        [Fact]
        public void TheShieldLastsItsSecondsAndARecastPutsUpAFreshOne()
        {
            var seconds = TestWorld.Setting<float>("Abilities.Mage", "EitrShieldSeconds");
            float kept = seconds.Value;
            seconds.Value = 30f;
            try
            {
                // Exactly one EitrShield must exist across all class pools, or Single throws.
                var shield = Abilities.Classes.SelectMany(c => c.Pool).OfType<EitrShield>().Single();
                var effects = Player.m_localPlayer.GetSEMan();
                Assert.True(shield.Activate(Player.m_localPlayer));
                // The test expects these 500 steps to use up ten of the thirty seconds, leaving
                // twenty.
                Host.World.Step(500);
                Assert.Equal(20f, effects.GetStatusEffect(Hash).GetRemaningTime(), 2);
                // A recast while the shield is still up puts the time back to the full thirty, not
                // the remaining twenty.
                Assert.True(shield.Activate(Player.m_localPlayer));
                Assert.Equal(30f, effects.GetStatusEffect(Hash).GetRemaningTime(), 3);
            }
            finally
            {
                seconds.Value = kept;
            }
        }
    }
}

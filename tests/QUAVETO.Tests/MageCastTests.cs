/*
 * Runs a timed cast through MageCast.Start and steps the world frame by frame. Three callbacks
 * count the ticks, stops and finishes, and the test reads the counts as one tuple. The counts
 * belong to the test instance and add up across every cast in one test. Dispose cancels any cast
 * still running and steps once, so the next test finds the player free.
 */
using System;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Timed staff casts: ticks on their clock while the caster stands still, then the finish; a dodge or a weapon change cuts them short.
    [Collection("mod")]
    public class MageCastTests : IDisposable
    {
        /// <summary>
        /// Counted by the three callbacks passed in Cast: one for each tick, one for a stop, one
        /// for the finish.
        /// </summary>
        private int _ticks, _stopped, _finished;

        public MageCastTests() => Started.Ensure();

        public void Dispose()
        {
            if (MageCast.Busy(Player.m_localPlayer)) MageCast.Cancel();
            Host.World.Step();
        }

        /// <summary>
        /// The cast lasts seconds and ticks every interval; the fifth value stays at 20 for every
        /// test.
        /// </summary>
        private void Cast(float seconds, float interval) =>
            MageCast.Start(Player.m_localPlayer, "Test", seconds, interval, 20f, _ => _ticks++, _ => _stopped++, _ => _finished++);

        [Fact]
        public void ACastTicksOnItsClockHoldsTheCasterAndFinishesOnce()
        {
            var player = Player.m_localPlayer;
            Cast(1f, 0.25f);
            Host.World.Step();
            // While the cast holds the caster, a forward move is pressed and the move direction
            // must stay zero.
            player.SetControls(Vector3.forward, true, false, false, false, false, false, false, true, false, false);
            Assert.Equal(Vector3.zero, player.m_moveDir);
            Host.World.Step(60);
            // One second at 0.25 seconds a tick gives 4 ticks, then one finish and no stop.
            Assert.Equal((4, 0, 1), (_ticks, _stopped, _finished));
            Assert.False(MageCast.Busy(player));
            // Once the cast is over, the same forward move goes through.
            player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false);
            Assert.Equal(Vector3.forward, player.m_moveDir);
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
        }

        [Fact]
        public void ADodgeOrAnotherWeaponEndsTheCast()
        {
            var player = Player.m_localPlayer;
            Cast(5f, 0.5f);
            Host.World.Step();
            // The last control flag ends the cast early: one tick was counted, then one stop and
            // no finish.
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, true);
            Host.World.Step(60);
            Assert.Equal((1, 1, 0), (_ticks, _stopped, _finished));

            var held = player.m_rightItem;
            Cast(5f, 0.5f);
            Host.World.Step();
            player.m_rightItem = new ItemDrop.ItemData();
            try
            {
                Host.World.Step();
                // The counts carry over from the first cast, so the weapon change adds one tick
                // and one stop.
                Assert.Equal((2, 2, 0), (_ticks, _stopped, _finished));
            }
            finally
            {
                player.m_rightItem = held;
            }
        }
    }
}

/*
 * Takes both barrages from the shared ability pool and casts the ice one on the local player. It
 * then checks that the cast added the rapid reload effect and armed only the barrage that was
 * cast. Dispose removes the effect so later tests in the collection start without it.
 */
using System;
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // The crossbowman's barrages switch on rapid reload, each with its own bolts: only the one cast shows armed.
    [Collection("mod")]
    public class BarrageUltTests : IDisposable
    {
        private static readonly int Reload = "SE_QUAVETO_RapidReload".GetStableHashCode();

        public BarrageUltTests() => Started.Ensure();

        public void Dispose() => Player.m_localPlayer.GetSEMan().RemoveStatusEffect(Reload, true);

        [Fact]
        public void ABarrageStartsRapidReloadWithItsOwnBolts()
        {
            var pool = Abilities.Classes.SelectMany(c => c.Pool).ToList();
            var fire = pool.OfType<FireBarrage>().Single();
            var ice = pool.OfType<IceBarrage>().Single();
            var me = Player.m_localPlayer;
            Assert.False(fire.IsArmed(me));
            Assert.True(ice.Activate(me));
            Assert.True(me.GetSEMan().HaveStatusEffect(Reload));
            Assert.True(ice.IsArmed(me));
            // Both barrages share one reload effect, so this shows that being armed depends on
            // which barrage was cast, not on the effect alone.
            Assert.False(fire.IsArmed(me));
        }
    }
}

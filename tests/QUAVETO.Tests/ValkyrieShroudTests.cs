/*
 * Checks Valkyrie's Shroud on a second player 5 m from the priest. While the shroud lasts, a
 * 5-slash hit leaves the ally's health unchanged. Once it ends, the ally heals by the capped share
 * of max health and takes damage again. Dispose removes the shroud from the local player, restores
 * its health and destroys the ally.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Valkyrie's Shroud: the players around take no damage for its seconds, then heal a share of their max health.
    [Collection("mod")]
    public class ValkyrieShroudTests : IDisposable
    {
        private readonly GameObject _go = new GameObject("Player");
        private readonly float _health;

        public ValkyrieShroudTests()
        {
            Started.Ensure();
            _health = Player.m_localPlayer.GetHealth();
        }

        public void Dispose()
        {
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_QUAVETO_ValkyrieShroud".GetStableHashCode(), true);
            Player.m_localPlayer.SetHealth(_health);
            UnityEngine.Object.Destroy(_go);
        }

        private static ConfigEntry<float> Setting(string key) => TestWorld.Setting<float>("Abilities.Priest", key);

        [Fact]
        public void TheShroudedTakeNoDamageThenHealWhenItEnds()
        {
            var shroud = Abilities.Classes.SelectMany(c => c.Pool).OfType<ValkyrieShroud>().Single();
            // Another player beside the priest, whose own machine this is.
            _go.transform.position = Player.m_localPlayer.transform.position + new Vector3(5f, 0f, 0f);
            _go.AddComponent<ZNetView>();
            var ally = _go.AddComponent<Player>();
            ally.SetHealth(10f);
            var cap = Setting("ShroudHealMaxPercent");
            float kept = cap.Value;
            // Capping the heal at 10% makes the expected health 10 plus a tenth of max health.
            cap.Value = 10f;
            try
            {
                Assert.True(shroud.Activate(Player.m_localPlayer));
                ally.Damage(new HitData { m_damage = { m_slash = 5f } });
                Assert.Equal(10f, ally.GetHealth());
                // At 50 steps a second, this runs the shroud's seconds plus half a second.
                Host.World.Step((int)(Setting("ShroudSeconds").Value * 50f) + 25);
                float healed = 10f + ally.GetMaxHealth() * 0.1f;
                Assert.Equal(healed, ally.GetHealth(), 3);
                ally.Damage(new HitData { m_damage = { m_slash = 5f } });
                // After the shroud, the same 5-slash hit lands in full.
                Assert.Equal(healed - 5f, ally.GetHealth(), 3);
            }
            finally
            {
                // The cap is put back in finally, so it is restored even when an assert fails.
                cap.Value = kept;
            }
        }
    }
}

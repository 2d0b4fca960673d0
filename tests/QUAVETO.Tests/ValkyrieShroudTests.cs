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

        public ValkyrieShroudTests() => Started.Ensure();

        public void Dispose()
        {
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_QUAVETO_ValkyrieShroud".GetStableHashCode(), true);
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
            ally.SetMaxHealth(100f);
            ally.SetHealth(50f);
            var cap = Setting("ShroudHealMaxPercent");
            float kept = cap.Value;
            cap.Value = 10f;
            try
            {
                Assert.True(shroud.Activate(Player.m_localPlayer));
                ally.Damage(new HitData { m_damage = { m_slash = 5f } });
                Assert.Equal(50f, ally.GetHealth());
                // The game's frames run the status effects past the shroud's seconds.
                ally.GetSEMan().Update(Setting("ShroudSeconds").Value + 0.5f);
                Assert.Equal(60f, ally.GetHealth(), 3);
                ally.Damage(new HitData { m_damage = { m_slash = 5f } });
                Assert.Equal(55f, ally.GetHealth(), 3);
            }
            finally
            {
                cap.Value = kept;
            }
        }
    }
}

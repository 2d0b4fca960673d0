/*
 * Activates the Beastmaster's howl twice: first with no beast around, then with a tamed wolf four
 * units off. It reads what a 100 slash swing deals after each character's status effects. The two
 * percent settings are set for the test and put back in finally. Dispose removes the howl effect
 * from the player and destroys the wolf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Pack Howl: the tamed beasts around hit harder by HowlDamagePercent, the players by HowlAllyDamagePercent; no beast, no howl.
    [Collection("mod")]
    public class PackHowlTests : IDisposable
    {
        private static readonly int Hash = "SE_QUAVETO_PackHowl".GetStableHashCode();
        private readonly List<GameObject> _made = new List<GameObject>();

        public PackHowlTests() => Started.Ensure();

        public void Dispose()
        {
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect(Hash, true);
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private static ConfigEntry<float> Setting(string key) => TestWorld.Setting<float>("Abilities.Beastmaster", key);

        // What a 100 slash swing of this character deals, by the effects it carries.
        private static float Swing(Character character)
        {
            var hit = new HitData { m_damage = { m_slash = 100f } };
            // Only the status effects change the hit here, so the result shows the howl's boost
            // alone.
            character.GetSEMan().ModifyAttack(Skills.SkillType.None, ref hit);
            return hit.m_damage.m_slash;
        }

        [Fact]
        public void TheHowlBoostsTheBeastsAroundAndThePlayersLess()
        {
            var howl = Abilities.Classes.SelectMany(c => c.Pool).OfType<PackHowl>().Single();
            var me = Player.m_localPlayer;
            // With no tamed beast around, the howl neither starts nor puts its effect on the
            // player.
            Assert.False(howl.Activate(me));
            Assert.False(me.GetSEMan().HaveStatusEffect(Hash));

            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), me.transform.position + new Vector3(4f, 0f, 0f), Quaternion.identity);
            _made.Add(go);
            var wolf = go.GetComponent<Humanoid>();
            wolf.SetTamed(true);
            ConfigEntry<float> beasts = Setting("HowlDamagePercent"), allies = Setting("HowlAllyDamagePercent");
            var kept = (beasts.Value, allies.Value);
            beasts.Value = 40f;
            allies.Value = 15f;
            try
            {
                Assert.True(howl.Activate(me));
                // 40 percent on the beast turns 100 into 140; 15 percent on the player gives 115.
                Assert.Equal(140f, Swing(wolf), 3);
                Assert.Equal(115f, Swing(me), 3);
            }
            finally
            {
                (beasts.Value, allies.Value) = kept;
            }
        }
    }
}

/*
 * Patches Character.ApplyDamage with a prefix that records the SE_Burning made from a hit's fire,
 * then damages a boar with a hit tagged as the bolt's burn and with an ordinary player hit. It
 * checks that the tagged hit is recorded as a player hit and burns for the bolt's set seconds and
 * interval, while the plain hit's burning keeps the game's defaults. The Harmony patch is removed
 * in finally.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Explosive Bolt: a hit of the bolt's blast lands as a player's hit and its fire burns by the bolt's settings.
    [Collection("mod")]
    public class ExplosiveBoltTests : IDisposable
    {
        private readonly GameObject _go;

        public ExplosiveBoltTests()
        {
            Started.Ensure();
            // The boar is placed far out at x = -7500, away from the player and from what other
            // tests make.
            _go = TestWorld.Creature("Boar", new Vector3(-7500f, 40f, 0f)).gameObject;
        }

        public void Dispose() => UnityEngine.Object.Destroy(_go);

        /// <summary>
        /// Static because the Harmony prefix is a static method; it holds the burn from the latest
        /// hit that carried fire.
        /// </summary>
        private static SE_Burning _burn;

        // The game sets the target on fire while it takes a hit with fire in it.
        private static void SetOnFire(HitData hit)
        {
            // The prefix returns nothing, so the original ApplyDamage still runs after it.
            if (hit.m_damage.m_fire <= 0f) return;
            _burn = ScriptableObject.CreateInstance<SE_Burning>();
            _burn.AddFireDamage(hit.m_damage.m_fire);
        }

        private static ConfigEntry<float> Setting(string key) => TestWorld.Setting<float>("Abilities.Crossbowman", key);

        private SE_Burning Hit(HitData.HitType type)
        {
            var boar = _go.GetComponent<Humanoid>();
            // Health is reset to a thousand before each hit so the ten fire damage cannot kill the
            // boar between the two hits.
            boar.SetHealth(1000f);
            var hit = new HitData { m_hitType = type };
            hit.m_damage.m_fire = 10f;
            boar.Damage(hit);
            // Returns the burn the prefix made during this Damage call.
            return _burn;
        }

        [Fact]
        public void TheBlastsFireBurnsByTheBoltsSecondsAndIntervalAndOtherFireAsTheGames()
        {
            var seconds = Setting("ExplosiveBoltBurnSeconds");
            var interval = Setting("ExplosiveBoltBurnInterval");
            var kept = (seconds.Value, interval.Value);
            // A Harmony instance with its own id; the Unpatch in finally removes only this prefix
            // from ApplyDamage.
            var harmony = new Harmony("quaveto.tests.explosivebolt");
            var apply = AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage));
            var fire = AccessTools.Method(typeof(ExplosiveBoltTests), nameof(SetOnFire));
            harmony.Patch(apply, prefix: new HarmonyMethod(fire));
            try
            {
                (seconds.Value, interval.Value) = (9f, 0.5f);
                var boar = _go.GetComponent<Humanoid>();
                var blast = Hit(ExplosiveBolt.BurnTag);
                // The hit came in with the burn tag but is recorded as a player hit.
                Assert.Equal(HitData.HitType.PlayerHit, boar.m_lastHit.m_hitType);
                Assert.Equal((9f, 0.5f), (blast.m_ttl, blast.m_damageInterval));

                var plain = Hit(HitData.HitType.PlayerHit);
                // A freshly made SE_Burning carries the game's default time and interval to
                // compare against.
                var game = ScriptableObject.CreateInstance<SE_Burning>();
                Assert.Equal((game.m_ttl, game.m_damageInterval), (plain.m_ttl, plain.m_damageInterval));
            }
            finally
            {
                harmony.Unpatch(apply, fire);
                (seconds.Value, interval.Value) = kept;
            }
        }
    }
}

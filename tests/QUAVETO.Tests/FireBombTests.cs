/*
 * Damages a Greydwarf with a hit of a custom type and with a plain player hit, catches each hit in
 * m_onDamaged, and adds fire to a fresh SE_Burning. It checks that the game sees both hits as
 * player hits and that only the custom hit's burn takes FireBombBurnSeconds and a one-second
 * interval.
 */
using System;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The fire grenade's hit: an ordinary player hit to the game, whose fire burns for FireBombBurnSeconds.
    [Collection("mod")]
    public class FireBombTests : IDisposable
    {
        private GameObject _go;

        public FireBombTests() => Started.Ensure();

        public void Dispose() => UnityEngine.Object.Destroy(_go);

        // The burning the game starts when the hit's fire lands.
        private static SE_Burning Burn(Character target, HitData.HitType type)
        {
            // The burn starts at five seconds and half a second, so any change to those numbers
            // shows up after the fire is added.
            var burning = ScriptableObject.CreateInstance<SE_Burning>();
            burning.m_ttl = 5f;
            burning.m_damageInterval = 0.5f;
            HitData.HitType seen = HitData.HitType.Undefined;
            // The callback runs during Damage, records the hit type the game stored as the last
            // hit, and adds one fire to the burn.
            target.m_onDamaged = (damage, attacker) =>
            {
                seen = target.m_lastHit.m_hitType;
                burning.AddFireDamage(1f);
            };
            target.Damage(new HitData { m_hitType = type, m_damage = { m_fire = 1f } });
            Assert.Equal(HitData.HitType.PlayerHit, seen);
            return burning;
        }

        [Fact]
        public void TheGrenadesFireBurnsForItsSecondsAndOtherFireAsTheGameSays()
        {
            var target = TestWorld.Creature("Greydwarf");
            _go = target.gameObject;
            var seconds = TestWorld.Setting<float>("Abilities.Crossbowman", "FireBombBurnSeconds");
            float kept = seconds.Value;
            seconds.Value = 7f;
            try
            {
                // A hit cast to type 218 is expected to burn for the set seven seconds at a
                // one-second interval.
                var bomb = Burn(target, (HitData.HitType)218);
                Assert.Equal((7f, 1f), (bomb.m_ttl, bomb.m_damageInterval));
                var torch = Burn(target, HitData.HitType.PlayerHit);
                // A plain player hit leaves the burn at its starting five seconds and half-second
                // interval.
                Assert.Equal((5f, 0.5f), (torch.m_ttl, torch.m_damageInterval));
            }
            finally
            {
                seconds.Value = kept;
            }
        }
    }
}

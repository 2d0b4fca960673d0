/*
 * Deals Venomous-cloud hits to a fresh Greydwarf and reads the poison status effect the hit
 * leaves. It checks that the hit itself takes only its non-poison damage and that the poison is
 * spread over Affixes.DotSeconds ticks. Every creature made is remembered and destroyed in
 * Dispose, followed by a world step so the destruction is carried out before the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Poison of a special creature's cloud comes as ticks after the hit, never as part of the hit itself.
    [Collection("mod")]
    public class AffixDotsTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public AffixDotsTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private Humanoid Creature()
        {
            // 30 m from the player along -z, so the creature stands clear of him.
            var creature = TestWorld.Creature("Greydwarf", Player.m_localPlayer.transform.position + new Vector3(0f, 0f, -30f));
            _made.Add(creature.gameObject);
            creature.SetMaxHealth(100f);
            creature.SetHealth(100f);
            return creature;
        }

        // A hit of the Venomous cloud.
        private static HitData Cloud(float poison) =>
            new HitData { m_hitType = AffixDots.CloudTag, m_damage = { m_poison = poison, m_blunt = 5f } };

        [Fact]
        public void CloudPoisonTicksAfterTheHitAndANewDoseKeepsTheStrongerTick()
        {
            var target = Creature();
            // The number of ticks the poison is split into. For example, if DotSeconds were 5, a
            // dose of 60 would tick 12 per hit.
            int ticks = Mathf.RoundToInt(Affixes.DotSeconds);
            target.Damage(Cloud(60f));
            // 100 health minus the 5 blunt only, which gives 95. The 60 poison does not land with
            // the hit.
            Assert.Equal(95f, target.GetHealth(), 2);
            var poison = (SE_Poison)target.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison);
            Assert.Equal(60f, poison.m_damageLeft, 2);
            Assert.Equal(60f / ticks, poison.m_damagePerHit, 2);

            // A weaker dose of 6 changes neither the per-tick damage nor the damage left, so the
            // stronger poison stays.
            target.Damage(Cloud(6f));
            Assert.Equal(60f / ticks, poison.m_damagePerHit, 2);
            Assert.Equal(60f, poison.m_damageLeft, 2);
        }

        [Fact]
        public void AHitThatKillsLeavesNoPoison()
        {
            var target = Creature();
            // With 3 health, the 5 blunt of the hit kills before any poison could be applied.
            target.SetHealth(3f);
            target.Damage(Cloud(60f));
            Assert.True(target.IsDead());
            Assert.Null(target.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison));
        }
    }
}

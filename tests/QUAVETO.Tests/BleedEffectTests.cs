using System;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The bleed: slash damage once a second for its time, refreshed by a new wound without losing its strength.
    [Collection("mod")]
    public class BleedEffectTests : IDisposable
    {
        private readonly GameObject _go;
        private readonly BleedEffect _template;

        public BleedEffectTests()
        {
            Started.Ensure();
            _go = TestWorld.Creature("Boar", new Vector3(300f, 40f, 7700f)).gameObject;
            // The wound's effect as the Swordsman's talents make it.
            _template = ScriptableObject.CreateInstance<BleedEffect>();
            _template.name = BleedEffect.EffectName;
        }

        public void Dispose() => UnityEngine.Object.Destroy(_go);

        [Fact]
        public void ABleedTicksItsTotalOverItsSecondsAndARefreshKeepsTheStrongerTick()
        {
            var boar = _go.GetComponent<Humanoid>();
            boar.SetMaxHealth(1000f);
            boar.SetHealth(1000f);
            var seman = boar.GetSEMan();
            BleedEffect.Open(boar, _template, ZDOID.None, 30f, 3f);
            Host.World.Step(40);
            Assert.Equal(1000f, boar.GetHealth());
            Host.World.Step(12);
            Assert.Equal(990f, boar.GetHealth(), 3);

            // A weaker wound restarts the time at the stronger tick.
            BleedEffect.Open(boar, _template, ZDOID.None, 3f, 3f);
            Host.World.Step(250);
            Assert.Equal(960f, boar.GetHealth(), 3);
            Assert.False(seman.HaveStatusEffect(_template.NameHash()));
        }

        [Fact]
        public void AWoundShorterThanASecondStillDealsItsWholeTotal()
        {
            var boar = _go.GetComponent<Humanoid>();
            boar.SetMaxHealth(1000f);
            boar.SetHealth(1000f);
            BleedEffect.Open(boar, _template, ZDOID.None, 20f, 0.5f);
            Host.World.Step(120);
            Assert.Equal(980f, boar.GetHealth(), 3);
            Assert.False(boar.GetSEMan().HaveStatusEffect(_template.NameHash()));
        }
    }
}

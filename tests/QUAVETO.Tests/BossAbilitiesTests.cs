using System;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [BossAbilities]: what the boss spells leave on the creatures they make.
    [Collection("mod")]
    public class BossAbilitiesTests : IDisposable
    {
        private readonly GameObject _go;

        public BossAbilitiesTests()
        {
            Started.Ensure();
            _go = TestWorld.Creature("Skeleton").gameObject;
            _go.GetComponent<Humanoid>().m_health = 200f;
        }

        public void Dispose() => UnityEngine.Object.Destroy(_go);

        [Fact]
        public void AFixedMaxHealthInTheCreaturesDataWinsOverEveryFactor()
        {
            var creature = _go.GetComponent<Humanoid>();
            var zdo = _go.GetComponent<ZNetView>().GetZDO();
            Plugin.SetRolledLevel(creature, 6);
            creature.SetupMaxHealth();
            Assert.NotEqual(350f, creature.GetMaxHealth());
            zdo.Set(BossAbilities.ZdoFixedHealth, 350f);
            creature.SetupMaxHealth();
            Assert.Equal(350f, creature.GetMaxHealth());
        }
    }
}

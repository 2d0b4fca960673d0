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
            Plugin.SetRolledLevel(creature, 6);
            Assert.NotEqual(350f, creature.GetMaxHealth());
            // A summon loaded with its fixed health in its data, its stars set the same.
            var summon = TestWorld.Born("QuavetoTestSummon", zdo => zdo.Set(BossAbilities.ZdoFixedHealth, 350f));
            try
            {
                Plugin.SetRolledLevel(summon, 6);
                Assert.Equal(350f, summon.GetMaxHealth());
            }
            finally
            {
                UnityEngine.Object.Destroy(summon.gameObject);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // A creature's affix as its state shows it: an Armored one grows and cannot be staggered, and is itself again when the affix goes.
    [Collection("mod")]
    public class AffixStateTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public AffixStateTests() => Started.Ensure();

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("Affixes.Armored", key, value));

        [Fact]
        public void AnArmoredCreatureGrowsAndStandsFirmUntilItsAffixGoes()
        {
            Set("ScalePercent", 150);
            Set("StaggerImmune", true);
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"));
            _made.Add(go);
            var creature = go.GetComponent<Humanoid>();
            creature.m_staggerDamageFactor = 0.4f;
            Host.World.Step();
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            // Plain: -1 keeps it from rolling an affix of its own.
            zdo.Set(Affixes.ZdoAffix, -1);
            Host.World.Step(30);
            Assert.Equal(Vector3.one, go.transform.localScale);

            zdo.Set(Affixes.ZdoAffix, (int)Affix.Armored);
            // The affix is looked at twice a second.
            Host.World.Step(30);
            Assert.Equal(1.5f, go.transform.localScale.x, 3);
            Assert.Equal(0f, creature.m_staggerDamageFactor);

            zdo.Set(Affixes.ZdoAffix, -1);
            Host.World.Step(30);
            Assert.Equal(1f, go.transform.localScale.x, 3);
            Assert.Equal(0.4f, creature.m_staggerDamageFactor);
        }
    }
}

/*
 * Spawns the Bonecaller boss and two boars at a distant spot. It kills each boar with a lethal hit
 * from the boss and looks for characters that appear during the kill. Settings changed through Set
 * record an undo action. Dispose runs those first, then destroys every tracked object, then steps
 * the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Hel's Bonecaller: what its poison kills rises as its skeleton where it fell.
    [Collection("mod")]
    public class BonecallerTests : IDisposable
    {
        private static readonly Vector3 Far = new Vector3(7700f, 40f, -300f);
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public BonecallerTests() => Started.Ensure();

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            Host.World.Step();
        }

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        /// <summary>
        /// TestWorld.Set returns the action that puts the old value back, which is kept for
        /// Dispose.
        /// </summary>
        private void Set(string key, object value) => _undo.Add(TestWorld.Set("Bonecaller", key, value));

        private Humanoid Creature(string name, Vector3 at)
        {
            var creature = TestWorld.Creature(name, at);
            Made(creature.gameObject);
            return creature;
        }

        // The creatures that came into the world while the action ran.
        private List<Character> Risen(Action action)
        {
            // Characters are listed before the action and compared after a world step, so anything
            // the kill spawned is returned and tracked for cleanup.
            var before = Character.GetAllCharacters().ToList();
            action();
            Host.World.Step();
            var risen = Character.GetAllCharacters().Except(before).ToList();
            foreach (var c in risen) Made(c.gameObject);
            return risen;
        }

        private static HitData Kill(Character by, HitData.HitType type)
        {
            var hit = new HitData { m_hitType = type };
            // One hit of 10000 poison, credited to the given attacker.
            hit.m_damage.m_poison = 10000f;
            hit.SetAttacker(by);
            return hit;
        }

        [Fact]
        public void ItsPoisonsKillRiseAsSkeletonsWhereTheyFell()
        {
            // Both are set to zero so the result of a kill does not depend on a chance roll.
            Set("ArcherPercent", 0f);
            Set("BomberChancePercent", 0f);
            var boss = Creature("QUAVETO_Bonecaller", Far);
            Assert.True(Bonecaller.Is(boss));
            var poisoned = Creature("Boar", Far + new Vector3(10f, 0f, 0f));
            var slain = Creature("Boar", Far + new Vector3(-10f, 0f, 0f));

            // Under the poison tag the kill yields exactly one new character, standing where the
            // boar was to within one decimal place.
            var risen = Assert.Single(Risen(() => poisoned.Damage(Kill(boss, Bonecaller.PoisonTag))));
            Assert.Equal(0f, Vector3.Distance(risen.transform.position, Far + new Vector3(10f, 0f, 0f)), 1);
            // The same damage under an ordinary enemy hit raises nothing.
            Assert.Empty(Risen(() => slain.Damage(Kill(boss, HitData.HitType.EnemyHit))));
        }
    }
}

/*
 * Makes bare wolves, a boar and necks far out in the world, and the player hits one of them with a
 * single point of slash. Each creature's target shows whether it joined the fight. The MaxJoin
 * setting is lowered for the second group and put back in finally. Dispose destroys every creature
 * made.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // A hit on a wild creature draws its kin nearby into the fight.
    [Collection("mod")]
    public class PackAggroTests : IDisposable
    {
        // Far from the player and from what other tests make.
        private static readonly Vector3 Far = new Vector3(-3000f, 40f, 3000f);
        private readonly List<GameObject> _made = new List<GameObject>();

        public PackAggroTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
        }

        private static ConfigEntry<int> MaxJoin =>
            TestWorld.Setting<int>("PackAggro", "MaxJoin");

        /// <summary>
        /// Adds the ZNetView before MonsterAI and Humanoid and places the creature along x only, so
        /// each x is its distance from the hit creature.
        /// </summary>
        private MonsterAI Monster(string name, float x)
        {
            var go = new GameObject(name);
            _made.Add(go);
            go.transform.position = Far + new Vector3(x, 0f, 0f);
            go.AddComponent<ZNetView>();
            var ai = go.AddComponent<MonsterAI>();
            go.AddComponent<Humanoid>();
            return ai;
        }

        // The player's hit lands on the creature.
        private static void Hit(MonsterAI creature)
        {
            // A single point of slash, with the player set as attacker, is enough to start the
            // fight.
            var hit = new HitData();
            hit.m_damage.m_slash = 1f;
            hit.SetAttacker(Player.m_localPlayer);
            creature.GetComponent<Character>().Damage(hit);
        }

        [Fact]
        public void KinWithinTheRadiusJoinUpToMaxJoinButOtherKindsAndTheFarDoNot()
        {
            var hit = Monster("Wolf", 0f);
            var near = Monster("Wolf", 3f);
            var other = Monster("Wolf", -3f);
            var far = Monster("Wolf", 200f);
            var boar = Monster("Boar", 2f);
            Host.World.Step();
            Hit(hit);
            var player = Player.m_localPlayer;
            // The wolves 3 away on either side join; the wolf 200 away and the boar 2 away do not.
            Assert.Equal(new Character[] { player, player, null, null },
                new[] { near.GetTargetCreature(), other.GetTargetCreature(), far.GetTargetCreature(), boar.GetTargetCreature() });

            int kept = MaxJoin.Value;
            MaxJoin.Value = 1;
            try
            {
                // 500 along x, far from the wolves, so the first group plays no part in this
                // count.
                var second = Monster("Neck", 500f);
                var kin = new[] { Monster("Neck", 502f), Monster("Neck", 498f) };
                Host.World.Step();
                Hit(second);
                // Both necks stand 2 away, but with MaxJoin at 1 only one of them joins.
                Assert.Single(Array.FindAll(kin, k => k.GetTargetCreature() == player));
            }
            finally
            {
                MaxJoin.Value = kept;
            }
        }
    }
}

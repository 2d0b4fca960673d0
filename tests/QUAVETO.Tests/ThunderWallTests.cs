/*
 * Checks Thunder Wall with a 40-blunt mace in hand. Activating it puts a status effect on the tank
 * with a speed modifier of -0.4. Its lightning pulse hurts an enemy 3 m away but not one 12 m
 * away. Dispose stops the wall, empties the hand and destroys the enemies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Thunder Wall: the tank is slower while it lasts, and every few seconds lightning strikes the enemies around.
    [Collection("mod")]
    public class ThunderWallTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly Player _me;
        private readonly ThunderWall _wall;

        public ThunderWallTests()
        {
            Started.Ensure();
            _me = Player.m_localPlayer;
            _wall = Abilities.Classes.SelectMany(c => c.Pool).OfType<ThunderWall>().Single();
        }

        public void Dispose()
        {
            // Stop runs first, so the wall ends whether or not the test reached its asserts.
            _wall.Stop(_me);
            _me.m_rightItem = null;
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private Character Enemy(float metres)
        {
            var enemy = TestWorld.Enemy(_me.transform.position + new Vector3(metres, 0f, 0f));
            _made.Add(enemy.gameObject);
            return enemy;
        }

        [Fact]
        public void TheWallSlowsTheTankAndItsPulseStrikesOnlyEnemiesInTheRadius()
        {
            var mace = new ItemDrop.ItemData();
            mace.m_shared.m_skillType = Skills.SkillType.Clubs;
            mace.m_shared.m_damages.m_blunt = 40f;
            _me.m_rightItem = mace;
            Character near = Enemy(3f), far = Enemy(12f);
            Host.World.Step();
            float health = near.GetHealth(), farHealth = far.GetHealth();
            Assert.True(_wall.Activate(_me));
            var effect = (SE_Stats)_me.GetSEMan().GetStatusEffect("SE_QUAVETO_ThunderWall".GetStableHashCode());
            Assert.Equal(-0.4f, effect.m_speedModifier, 3);
            // 90 steps (1.8 s at 50 a second) come before the first pulse; 20 more, to 2.2 s, go
            // past it.
            Host.World.Step(90);
            Assert.Equal(health, near.GetHealth());
            Host.World.Step(20);
            Assert.True(near.GetHealth() < health);
            // The enemy at 12 m is outside the pulse's radius.
            Assert.Equal(farHealth, far.GetHealth());
        }
    }
}

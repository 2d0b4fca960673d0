/*
 * Checks Onslaught with a 5-slash sword in the right hand and swords skill at 50. Activating it
 * raises the player's run speed and refuses a second activation while the dash runs. Within one
 * world step it damages the enemy 1.5 m ahead, leaves the one 1.5 m behind alone and restores run
 * speed. Dispose undoes the hand item, skill, run speed and rotation, and destroys the enemies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Onslaught: a dash at run speed that strikes the first enemy ahead with the sword in hand, then ends.
    [Collection("mod")]
    public class SwordsmanStrikesTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly Player _me;
        private readonly float _run;
        private readonly Action _swords;

        public SwordsmanStrikesTests()
        {
            Started.Ensure();
            _me = Player.m_localPlayer;
            _run = _me.m_runSpeed;
            // SetSkill hands back an action that restores the earlier level; Dispose calls it.
            _swords = TestWorld.SetSkill(Skills.SkillType.Swords, 50f);
        }

        public void Dispose()
        {
            _me.m_rightItem = null;
            _swords();
            _me.m_runSpeed = _run;
            // Identity rotation faces the player along +z, the axis the enemy offsets use.
            _me.transform.rotation = Quaternion.identity;
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private Character Enemy(Vector3 offset)
        {
            var enemy = TestWorld.Enemy(_me.transform.position + offset);
            _made.Add(enemy.gameObject);
            return enemy;
        }

        [Fact]
        public void TheDashStrikesTheEnemyAheadAndThenEnds()
        {
            var sword = new ItemDrop.ItemData();
            sword.m_shared.m_skillType = Skills.SkillType.Swords;
            sword.m_shared.m_damages.m_slash = 5f;
            _me.m_rightItem = sword;
            Character ahead = Enemy(new Vector3(0f, 0f, 1.5f)), behind = Enemy(new Vector3(0f, 0f, -1.5f));
            Host.World.Step();
            float aheadHealth = ahead.GetHealth(), behindHealth = behind.GetHealth();
            var onslaught = Abilities.Classes.SelectMany(c => c.Pool).OfType<Onslaught>().Single();
            Assert.True(onslaught.Activate(_me));
            Assert.True(_me.m_runSpeed > _run);
            // A second activation while the dash is running is refused.
            Assert.False(onslaught.Activate(_me));
            Host.World.Step();
            Assert.True(ahead.GetHealth() < aheadHealth);
            Assert.Equal(behindHealth, behind.GetHealth());
            Assert.Equal(_run, _me.m_runSpeed);
        }
    }
}

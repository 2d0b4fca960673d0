/*
 * Checks Thunder Ram with a 40-blunt club weapon in the right hand and clubs skill at 50. Ramming
 * a creature 1.5 m ahead leaves a hit with blunt damage, lightning at the set share of it, and the
 * set push and stagger; a boss gets no push and a stagger of 1. The constructor keeps the held
 * item and rotation for Dispose, while the skill and settings go back through the undo list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Thunder Ram: the dash strikes the first enemy in its path with the weapon's damage and lightning; a boss is not knocked about.
    [Collection("mod")]
    public class ThunderRamTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();
        private readonly ItemDrop.ItemData _weapon;
        private readonly Quaternion _rotation;
        private readonly ItemDrop.ItemData _held;

        public ThunderRamTests()
        {
            Started.Ensure();
            var player = Player.m_localPlayer;
            _rotation = player.transform.rotation;
            _held = player.m_rightItem;
            _weapon = new ItemDrop.ItemData { m_quality = 1 };
            _weapon.m_shared.m_skillType = Skills.SkillType.Clubs;
            _weapon.m_shared.m_damages.m_blunt = 40f;
            player.m_rightItem = _weapon;
            _undo.Add(TestWorld.SetSkill(Skills.SkillType.Clubs, 50f));
        }

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            player.m_rightItem = _held;
            player.transform.rotation = _rotation;
            TestWorld.Undo(_undo);
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
        }

        private void Set(string key, object value) => _undo.Add(TestWorld.Set("Abilities.Tank", key, value));

        // A creature standing this far ahead of the player.
        private Humanoid Ahead(float metres, bool boss = false)
        {
            var player = Player.m_localPlayer;
            var go = new GameObject(boss ? "Eikthyr" : "Boar");
            // The creature is placed along the player's look direction, so it stands in the dash's
            // path.
            go.transform.position = player.transform.position + player.GetLookDir().normalized * metres;
            go.AddComponent<ZNetView>();
            var creature = go.AddComponent<Humanoid>();
            creature.m_boss = boss;
            _made.Add(go);
            // High health keeps the creature alive after the hit, so m_lastHit can be read.
            creature.SetMaxHealth(10000f);
            creature.SetHealth(10000f);
            return creature;
        }

        // The ram runs on the player's physics frames until it strikes.
        private static void Ram(ThunderRam ram)
        {
            Assert.True(ram.Activate(Player.m_localPlayer));
            // Three steps are enough for the dash to cover 1.5 m and strike.
            Host.World.Step(3);
        }

        [Fact]
        public void TheDashStrikesTheFirstEnemyWithLightningAndSparesABossThePush()
        {
            Set("ThunderRamDamage", 1f);
            Set("ThunderRamLightning", 0.5f);
            Set("ThunderRamPush", 60f);
            var ram = Abilities.Classes.SelectMany(c => c.Pool).OfType<ThunderRam>().Single();
            float run = Player.m_localPlayer.m_runSpeed;

            var boar = Ahead(1.5f);
            Ram(ram);
            var hit = boar.m_lastHit;
            Assert.True(hit.m_damage.m_blunt > 0f);
            // With ThunderRamLightning at 0.5, the lightning is half the blunt damage.
            Assert.Equal(hit.m_damage.m_blunt * 0.5f, hit.m_damage.m_lightning, 3);
            Assert.Equal((30f, 100f), (hit.m_pushForce, hit.m_staggerMultiplier));
            // Run speed is back to its old value once the ram has struck.
            Assert.Equal(run, Player.m_localPlayer.m_runSpeed);
            // The boar is destroyed and a step is run, so it cannot be the first enemy in the
            // boss's ram.
            UnityEngine.Object.Destroy(boar.gameObject);
            Host.World.Step();

            var boss = Ahead(1.5f, boss: true);
            Ram(ram);
            Assert.Equal((0f, 1f), (boss.m_lastHit.m_pushForce, boss.m_lastHit.m_staggerMultiplier));
        }
    }
}

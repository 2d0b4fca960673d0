/*
 * Checks two sides of creature suffixes. The first is which suffix a newly born monster rolls
 * under given biome and suffix settings. The second is how a Necromancer's copy, marked with its
 * summoner's id and an end time in its network data, withholds combat skill and kill credit from
 * the player. Settings are undone and objects are destroyed through the scene in Dispose, and
 * skill levels are put back in the test's finally block.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Suffixes: rolled by weight on top of a creature's affix; the Necromancer's copies give no kill credit and no combat skill.
    [Collection("mod")]
    public class AffixSuffixesTests : IDisposable
    {
        private static readonly Vector3 Far = new Vector3(0f, 40f, -7500f);
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();
        /// <summary>
        /// The local player's skills, read before the copy test and restored after it.
        /// </summary>
        private readonly Skills _skills;

        public AffixSuffixesTests()
        {
            Started.Ensure();
            _skills = Player.m_localPlayer.GetSkills();
        }

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            Host.World.Step();
        }

        // A creature; a copy carries its summoner and its end in its data when it starts.
        private Humanoid Creature(string name, Character summoner = null, long endMs = 0L)
        {
            var go = new GameObject(name);
            go.transform.position = Far;
            // The data is written before the Humanoid is added.
            var zdo = go.AddComponent<ZNetView>().GetZDO();
            if (summoner != null)
            {
                zdo.Set("quaveto_necroOf", summoner.GetZDOID());
                zdo.Set(AffixSuffixes.ZdoNecroEnd, endMs);
            }
            var creature = go.AddComponent<Humanoid>();
            creature.SetMaxHealth(100f);
            creature.SetHealth(100f);
            _made.Add(go);
            // One step lets the new creature run its start and pick up the data written above.
            Host.World.Step();
            return creature;
        }

        private void Set(string section, string key, object value) => _undo.Add(TestWorld.Set(section, key, value));

        // A wild creature born on land of the Black Forest.
        private int BornSuffix(string name)
        {
            var monster = TestWorld.Monster(name, Far);
            _made.Add(monster.gameObject);
            // A stored value of -1 stands for a roll that gave no suffix, as the test below
            // expects.
            return monster.GetComponent<ZNetView>().GetZDO().GetInt("quaveto_suffix", 0);
        }

        [Fact]
        public void ACreatureWithAnAffixRollsAnAllowedSuffixByWeight()
        {
            var land = new GameObject("Land");
            land.transform.position = Far;
            // A heightmap at the same point marks the spot as Black Forest.
            land.AddComponent<Heightmap>().m_biome = Heightmap.Biome.BlackForest;
            _made.Add(land);
            Set("Biomes.BlackForest", "AffixChance", 100);
            Set("Biomes.BlackForest", "SuffixChance", 100);
            Set("Affixes.Suffix.Berserk", "Weight", 10);
            Set("Affixes.Suffix.Berserk", "Biomes", "");
            Set("Affixes.Suffix.Berserk", "Exclude", "");
            // With Necromancer at weight 0, the test expects Berserk on every roll.
            Set("Affixes.Suffix.Necromancer", "Weight", 0);
            Assert.Equal((int)Suffix.Berserk, BornSuffix("Greydwarf"));
            // Nothing allowed: rolled as none, never again.
            Set("Affixes.Suffix.Berserk", "Exclude", "Greydwarf");
            // Excluding Greydwarf from Berserk leaves this creature no allowed suffix, so the roll
            // stores -1.
            Assert.Equal(-1, BornSuffix("Greydwarf"));
            Set("Biomes.BlackForest", "AffixChance", 0);
            Set("Affixes.Suffix.Berserk", "Exclude", "");
            // With an affix chance of 0 the roll also stores -1, even though Berserk is allowed
            // again.
            Assert.Equal(-1, BornSuffix("Greydwarf"));
        }

        // The server's clock in milliseconds.
        private static long Now() => (long)(ZNet.instance.GetTimeSeconds() * 1000d);

        private static HitData PlayerHit(float slash)
        {
            var hit = new HitData { m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(Player.m_localPlayer);
            return hit;
        }

        [Fact]
        public void HittingACopyRaisesNoCombatSkillAndItsDeathCreditsNoOne()
        {
            var summoner = Creature("Draugr");
            // The end lies 600000 ms, ten minutes, ahead of the server clock, so the creature
            // stays a copy for the whole test.
            var copy = Creature("Draugr", summoner, Now() + 600000L);
            var plain = Creature("Draugr");
            float swords = _skills.GetSkillLevel(Skills.SkillType.Swords), run = _skills.GetSkillLevel(Skills.SkillType.Run);
            try
            {
                copy.Damage(PlayerHit(10f));
                // The raise right after the hit on the copy leaves Swords unchanged, while Run,
                // which has nothing to do with the hit, still rises. Only the combat skill is held
                // back.
                Player.m_localPlayer.RaiseSkill(Skills.SkillType.Swords, 1f);
                Player.m_localPlayer.RaiseSkill(Skills.SkillType.Run, 1f);
                Assert.Equal(swords, _skills.GetSkillLevel(Skills.SkillType.Swords));
                Assert.True(_skills.GetSkillLevel(Skills.SkillType.Run) > run);
                // After a hit on a plain creature and a step, Swords rises again.
                plain.Damage(PlayerHit(10f));
                Host.World.Step();
                Player.m_localPlayer.RaiseSkill(Skills.SkillType.Swords, 1f);
                Assert.True(_skills.GetSkillLevel(Skills.SkillType.Swords) > swords);

                copy.Damage(PlayerHit(1000f));
                plain.Damage(PlayerHit(1000f));
                Assert.True(copy.IsDead() && plain.IsDead());
                // The dead copy keeps no last hit while the plain one does, so the copy's death
                // names no attacker.
                Assert.Null(copy.m_lastHit);
                Assert.NotNull(plain.m_lastHit);
            }
            finally
            {
                // Raising by the difference brings each skill back to its level from before the
                // test.
                _skills.RaiseSkill(Skills.SkillType.Swords, swords - _skills.GetSkillLevel(Skills.SkillType.Swords));
                _skills.RaiseSkill(Skills.SkillType.Run, run - _skills.GetSkillLevel(Skills.SkillType.Run));
            }
        }
    }
}

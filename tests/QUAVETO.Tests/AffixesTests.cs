/*
 * Spawns monsters at a far spot with a chosen affix written into their network data. It then
 * checks how the affix changes damage dealt and taken, how taming strips affixes, and the
 * creature's hover name. Most checks change a config value only inside a using block through
 * TestWorld.SetUntilDisposed, so the value is back once the block ends. Dispose destroys the
 * creatures and steps the world long enough for the Warlord lookup to forget them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Affixes]: what the special creatures' affixes do to the hits they deal and take, taming, and their names.
    [Collection("mod")]
    public class AffixesTests : IDisposable
    {
        private static readonly Vector3 Far = new Vector3(6000f, 40f, -6000f);
        private readonly List<GameObject> _made = new List<GameObject>();

        public AffixesTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
            // The Warlords around are looked up again once a second.
            Host.World.Step(60);
        }

        private Humanoid Creature(string name, Affix affix, float health = 1000f)
        {
            var creature = TestWorld.Monster(name, Far);
            _made.Add(creature.gameObject);
            // Affix.None is stored as -1, the value that marks a creature with no affix.
            creature.GetComponent<ZNetView>().GetZDO().Set(Affixes.ZdoAffix, affix == Affix.None ? -1 : (int)affix);
            creature.SetMaxHealth(health);
            creature.SetHealth(health);
            return creature;
        }

        private static ZDO Zdo(Character creature) => creature.GetComponent<ZNetView>().GetZDO();

        private static HitData Hit(Character attacker, float slash, float fire = 0f)
        {
            var hit = new HitData { m_hitType = HitData.HitType.EnemyHit };
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_fire = fire;
            if (attacker != null) hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void ArmoredCreaturesTakeTheirShareOffPhysicalDamageOnly()
        {
            var armored = Creature("Greydwarf", Affix.Armored);
            using (TestWorld.SetUntilDisposed(Affixes.ArmorResist, 30))
            {
                armored.Damage(Hit(null, 100f, fire: 50f));
                // 30% off the 100 slash leaves 70. The 50 fire is not physical and lands whole, so
                // 1000 - 70 - 50 = 880.
                Assert.Equal(1000f - 70f - 50f, armored.GetHealth(), 3);
            }
        }

        [Fact]
        public void BloodyAttackersHealAShareOfTheHealthTakenUpToTheCap()
        {
            var bloody = Creature("Greydwarf", Affix.Bloody, health: 100f);
            var victim = Creature("Boar", Affix.None);
            bloody.SetHealth(50f);
            using (TestWorld.SetUntilDisposed(Affixes.Lifesteal, 30))
            using (TestWorld.SetUntilDisposed(Affixes.LifestealMax, 5))
            {
                victim.Damage(Hit(bloody, 40f));
                // The victim loses 40. 30% of that is 12, capped at 5, so 50 health becomes 55.
                Assert.Equal(55f, bloody.GetHealth(), 3);
                // A cap of 0 means no cap: the full 12 heals, and 55 becomes 67.
                Affixes.LifestealMax.Value = 0;
                victim.Damage(Hit(bloody, 40f));
                Assert.Equal(67f, bloody.GetHealth(), 3);
            }
        }

        [Fact]
        public void FrostCreaturesAddFrostToTheirHitsWhichArriveAsPlainEnemyHits()
        {
            var icy = Creature("Ulv", Affix.Frost);
            var victim = Creature("Boar", Affix.None);
            using (TestWorld.SetUntilDisposed(Affixes.HitFrost, "50%"))
            {
                victim.Damage(Hit(icy, 40f));
                // 50% of the 40 slash adds 20 frost, so 60 is lost in all, and the hit still
                // arrives as an EnemyHit.
                Assert.Equal(1000f - 60f, victim.GetHealth(), 3);
                Assert.Equal(HitData.HitType.EnemyHit, victim.m_lastHit.m_hitType);
                using (TestWorld.SetUntilDisposed(Affixes.HitFrost, "15"))
                {
                    victim.Damage(Hit(icy, 40f));
                    // A value without % adds a flat 15 frost, so 40 + 15 = 55 more is lost.
                    Assert.Equal(1000f - 60f - 55f, victim.GetHealth(), 3);
                }
            }
        }

        [Fact]
        public void AWarlordNearbySoftensThePlayersHitsOnTheCreaturesAround()
        {
            var warlord = Creature("Greydwarf_Elite", Affix.Warlord);
            var guard = Creature("Greydwarf", Affix.None);
            // One second of steps lets the Warlord lookup run and find the new Warlord near the
            // guard.
            Host.World.Step(60);
            using (TestWorld.SetUntilDisposed(Affixes.WarlordArmorPercent, 25f))
            {
                guard.Damage(Hit(Player.m_localPlayer, 50f));
                // 25% off the player's 50 leaves 40.
                Assert.Equal(1000f - 40f, guard.GetHealth(), 3);
                // A creature's own hits pass whole.
                guard.Damage(Hit(warlord, 50f));
                // 90 lost in total: 40 from the player's hit plus the warlord's whole 50.
                Assert.Equal(1000f - 90f, guard.GetHealth(), 3);
            }
        }

        [Fact]
        public void ATamedBeastKeepsOnlyTheAffixesOfBeastsAndAPeacefulPetNone()
        {
            var frost = Creature("Wolf", Affix.Frost);
            var armored = Creature("Wolf", Affix.Armored);
            var hen = Creature("Hen", Affix.Bloody);
            Zdo(frost).Set(Affixes.ZdoAffix2, (int)Affix.Splitting);
            Zdo(armored).Set(Affixes.ZdoAffix2, (int)Affix.Bloody);
            // The three tamed-affix chances are read and their values saved. They are zeroed for
            // the test and put back in finally.
            var chances = new[] { "TamedArmoredPercent", "TamedBloodyPercent", "TamedPoisonousPercent" }
                .Select(key => TestWorld.Setting<float>("Affixes", key)).ToList();
            var kept = chances.Select(c => c.Value).ToList();
            try
            {
                // No new affix comes with taming.
                chances.ForEach(c => c.Value = 0f);
                foreach (var beast in new[] { frost, armored, hen }) beast.SetTamed(true);
                // The wolf's Frost and Splitting are both cleared to -1, while the other wolf
                // keeps Armored and Bloody.
                Assert.Equal((-1, -1), (Zdo(frost).GetInt(Affixes.ZdoAffix), Zdo(frost).GetInt(Affixes.ZdoAffix2)));
                Assert.Equal((Affix.Armored, (int)Affix.Bloody), (Affixes.AffixOf(armored), Zdo(armored).GetInt(Affixes.ZdoAffix2)));
                // The hen, a peaceful pet, loses even its Bloody.
                Assert.Equal(-1, Zdo(hen).GetInt(Affixes.ZdoAffix));
            }
            finally
            {
                for (int i = 0; i < chances.Count; i++) chances[i].Value = kept[i];
            }
        }

        [Fact]
        public void TheAffixShowsInTheCreaturesName()
        {
            var plain = Creature("Greydwarf", Affix.None);
            var armored = Creature("Greydwarf", Affix.Armored);
            // Both creatures get the same base name, so any difference in the hover name comes
            // from the affix.
            plain.m_name = armored.m_name = "Greydwarf";
            // The affix is read from the creature's data twice a second.
            Host.World.Step(30);
            Assert.Equal("Greydwarf", plain.GetHoverName());
            // The affixed name differs from the base name but still contains it.
            Assert.NotEqual("Greydwarf", armored.GetHoverName());
            Assert.Contains("Greydwarf", armored.GetHoverName());
        }
    }
}

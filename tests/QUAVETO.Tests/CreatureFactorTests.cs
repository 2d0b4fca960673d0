/*
 * Each factor is measured as a ratio. A creature is spawned with a setting at one value, and its
 * max health and one swing's damage multiplier are read. The setting is then changed, a second
 * creature of the same kind is spawned and read, and after over before is asserted. Numbers
 * destroys each creature once read and Ratio restores the settings, so each test leaves the world
 * as it found it. The star preset is held at Vanilla for the class, so the two spawns differ only
 * by the setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Every feature's health and damage factor reaches a creature's max health and its swings.
    [Collection("mod")]
    public class CreatureFactorTests : IDisposable
    {
        // The stars are left to the game, so that two creatures of a kind start alike.
        private readonly IDisposable _stars;

        public CreatureFactorTests()
        {
            Started.Ensure();
            // SetUntilDisposed returns a handle that puts the preset back when disposed.
            _stars = TestWorld.SetUntilDisposed(StarTiers.Preset, DifficultyPreset.Vanilla);
        }

        public void Dispose() => _stars.Dispose();

        private static ZDO Zdo(Character creature) => creature.GetComponent<ZNetView>().GetZDO();

        // The max health the creature started with and the damage of one of its swings; then it goes.
        private static (float Health, float Damage) Numbers(Humanoid creature)
        {
            try
            {
                var attack = new Attack();
                // A swing with an empty item. It must start for m_damageMultiplier to hold the
                // creature's damage factor.
                Assert.True(attack.Start(creature, new ItemDrop.ItemData(), 0f));
                return (creature.GetMaxHealth(), attack.m_damageMultiplier);
            }
            finally
            {
                Gone(creature);
            }
        }

        // How much a creature's health and damage grow when the settings go from one value to the other: one spawned under each.
        private static (float Health, float Damage) Ratio(Func<Humanoid> spawn, params (ConfigEntryBase Entry, object From, object To)[] settings)
        {
            // The boxed values as they were, written back in finally even if a spawn throws.
            var kept = settings.Select(s => s.Entry.BoxedValue).ToArray();
            try
            {
                foreach (var s in settings) s.Entry.BoxedValue = s.From;
                var before = Numbers(spawn());
                foreach (var s in settings) s.Entry.BoxedValue = s.To;
                var after = Numbers(spawn());
                // With health at 100 and then 300 percent, the second creature has three times the
                // first one's health, so the health ratio is 3.
                return (after.Health / before.Health, after.Damage / before.Damage);
            }
            finally
            {
                for (int i = 0; i < settings.Length; i++) settings[i].Entry.BoxedValue = kept[i];
            }
        }

        /// <summary>
        /// The change is not undone here, so the caller must restore whatever it changed.
        /// </summary>
        private static (float Health, float Damage) Ratio(Func<Humanoid> spawn, Action change)
        {
            var before = Numbers(spawn());
            change();
            var after = Numbers(spawn());
            return (after.Health / before.Health, after.Damage / before.Damage);
        }

        private static void Gone(params Character[] creatures)
        {
            foreach (var creature in creatures) UnityEngine.Object.Destroy(creature.gameObject);
        }

        [Fact]
        public void FortressWardensTakeTheirHealthAndDamagePercent()
        {
            // A boss flag set in the ZDO at birth makes a Fortress warden. Going from 100 to 300
            // and from 100 to 200 percent gives ratios of 3 and 2.
            var (health, damage) = Ratio(() => TestWorld.Born("QuavetoTestWarden", zdo => zdo.Set(Fortress.ZdoBoss, 1)),
                (TestWorld.Entry("Fortress", "MiniBossHealthPercent"), 100f, 300f), (TestWorld.Entry("Fortress", "MiniBossDamagePercent"), 100f, 200f));
            Assert.Equal(3f, health, 3);
            Assert.Equal(2f, damage, 3);
        }

        [Fact]
        public void CreaturesTakeTheirHomeBiomesHealthAndDamage()
        {
            // The home biome is stored in the ZDO as the biome's int value, here Swamp.
            var (health, damage) = Ratio(() => TestWorld.Born("Draugr", zdo => zdo.Set(BiomeSettings.ZdoBiome, (int)Heightmap.Biome.Swamp)),
                (TestWorld.Entry("Biomes.Swamp", "HealthPercent"), 100, 200), (TestWorld.Entry("Biomes.Swamp", "DamagePercent"), 100, 150));
            Assert.Equal(2f, health, 3);
            Assert.Equal(1.5f, damage, 3);
        }

        [Fact]
        public void ACreatureTheStarsLeaveAloneStartsWithItsBiomesHealth()
        {
            // Swamp land is placed where the first creature is put. A second creature 100 m
            // further on is the baseline.
            var far = new Vector3(-7000f, 40f, -7000f);
            var land = new GameObject("Heightmap");
            land.transform.position = far;
            land.AddComponent<Heightmap>().m_biome = Heightmap.Biome.Swamp;
            var percent = TestWorld.Entry("Biomes.Swamp", "HealthPercent");
            var kept = (StarTiers.Preset.Value, percent.BoxedValue);
            StarTiers.Preset.Value = DifficultyPreset.Vanilla;
            // Swamp health is set to 200, so the creature on the land has twice the other's max
            // health.
            percent.BoxedValue = 200;
            Humanoid creature = null, outside = null;
            try
            {
                creature = TestWorld.Creature("Draugr", far);
                outside = TestWorld.Creature("Draugr", far + new Vector3(100f, 0f, 0f));
                // Level 1: the Vanilla preset leaves this creature with no stars.
                Assert.Equal(1, creature.GetLevel());
                Assert.Equal(2f * outside.GetMaxHealth(), creature.GetMaxHealth(), 3);
                // It also starts with its health at that raised max.
                Assert.Equal(creature.GetMaxHealth(), creature.GetHealth(), 3);
            }
            finally
            {
                Gone(new[] { creature, outside }.Where(c => c != null).ToArray());
                UnityEngine.Object.Destroy(land);
                (StarTiers.Preset.Value, percent.BoxedValue) = kept;
            }
        }

        [Fact]
        public void ASecondPlayerOnlineRaisesCreatureHealthAndDamage()
        {
            // A peer object added by hand, counted as a second player online.
            var friend = new ZNetPeer { m_uid = 2L, m_playerName = "QuavetoTestFriend" };
            var undo = new List<Action>
            {
                TestWorld.Set("Multiplayer", "MinPlayers", 2), TestWorld.Set("Multiplayer", "HealthPercentPerPlayer", 100f),
                TestWorld.Set("Multiplayer", "DamagePercentPerPlayer", 50f),
            };
            try
            {
                // Alone a creature is as it is; once a friend has joined, each of the two players adds 100% health and 50% damage (a
                // body of its own: the scene's greydwarfs are born with affixes at random).
                var (health, damage) = Ratio(() => TestWorld.Creature("QuavetoTestGreydwarf"), () => ZNet.instance.GetPeers().Add(friend));
                Assert.Equal(3f, health, 3);
                Assert.Equal(2f, damage, 3);
            }
            finally
            {
                // The hand-made peer is taken out again.
                ZNet.instance.Disconnect(friend);
                TestWorld.Undo(undo);
            }
        }

        [Fact]
        public void BossesTakeTheirOwnSectionsHealthAndDamage()
        {
            // The boss section scales Eikthyr: 400 and 250 percent give ratios of 4 and 2.5.
            var (health, damage) = Ratio(() => TestWorld.Creature("Eikthyr"), (TestWorld.Entry("Bosses.Eikthyr", "HealthPercent"), 100, 400),
                (TestWorld.Entry("Bosses.Eikthyr", "DamagePercent"), 100, 250));
            Assert.Equal(4f, health, 3);
            Assert.Equal(2.5f, damage, 3);
        }

        [Fact]
        public void DefeatedBossesGrowTheWorldsCreatures()
        {
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            try
            {
                // The count of bosses defeated is read again once a second.
                Host.World.Step(60);
                var (health, damage) = Ratio(() => TestWorld.Creature("QuavetoTestGreydwarf"), (TestWorld.Entry("WorldGrowth", "HealthPercentPerBoss"), 0f, 100f),
                    (TestWorld.Entry("WorldGrowth", "DamagePercentPerBoss"), 0f, 50f));
                // One boss is defeated. 100 percent per boss doubles health and 50 percent adds
                // half to damage, so the ratios are 2 and 1.5.
                Assert.Equal(2f, health, 3);
                Assert.Equal(1.5f, damage, 3);
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                // Another second passes so the count drops back to none.
                Host.World.Step(60);
            }
        }

        [Fact]
        public void ArmoredCreaturesGainHealthAndAWarlordsAuraDamage()
        {
            var warlord = TestWorld.Creature("Greydwarf_Elite");
            try
            {
                // The elite becomes a Warlord through its ZDO affix.
                Zdo(warlord).Set(Affixes.ZdoAffix, (int)Affix.Warlord);
                // The Warlords around are looked up again once a second.
                Host.World.Step(60);
                var (health, damage) = Ratio(() => TestWorld.Born("QuavetoTestArmored", zdo => zdo.Set(Affixes.ZdoAffix, (int)Affix.Armored)),
                    (TestWorld.Entry("Affixes.Armored", "HealthPercent"), 0, 200), (TestWorld.Entry("Affixes.Warlord", "AuraDamagePercent"), 0f, 100f));
                // Armored adds 200 percent of health, giving 3. The Warlord's aura adds 100
                // percent of damage, giving 2.
                Assert.Equal(3f, health, 3);
                Assert.Equal(2f, damage, 3);
            }
            finally
            {
                Gone(warlord);
            }
        }

        [Fact]
        public void ChieftainsTakeTheirKindsHealthAndDamage()
        {
            // A BlackForest chieftain: 300 and 200 percent give ratios of 3 and 2.
            var (health, damage) = Ratio(() => TestWorld.Born("QuavetoTestChief", zdo => zdo.Set(Chieftains.ZdoKind, "BlackForest")),
                (TestWorld.Entry("Chieftains.BlackForest", "HealthPercent"), 100f, 300f), (TestWorld.Entry("Chieftains.BlackForest", "DamagePercent"), 100f, 200f));
            Assert.Equal(3f, health, 3);
            Assert.Equal(2f, damage, 3);
        }

        [Fact]
        public void SpecialRaidMiniBossesTakeTheirHealthAndDamage()
        {
            // The raid boss flag: 500 and 300 percent give ratios of 5 and 3.
            var (health, damage) = Ratio(() => TestWorld.Born("QuavetoTestRaidBoss", zdo => zdo.Set(SpecialRaids.ZdoRaidBoss, true)),
                (TestWorld.Entry("Raids.Special", "HealthPercent"), 100f, 500f), (TestWorld.Entry("Raids.Special", "DamagePercent"), 100f, 300f));
            Assert.Equal(5f, health, 3);
            Assert.Equal(3f, damage, 3);
        }

        [Fact]
        public void BeastmastersBeastsGrowPastTheTamedCapAndByTheirBoostAndShare()
        {
            // The Easy preset holds only for this test. The using declaration restores the old
            // preset at the end.
            using var stars = TestWorld.SetUntilDisposed(StarTiers.Preset, DifficultyPreset.Easy);
            bool tagged = false, boost = false;
            // A tamed beast (a body of its own: the scene's wolves are born with affixes at random) set past the tamed cap, its max
            // health set up with its new level.
            Humanoid Beast()
            {
                var beast = TestWorld.Creature("QuavetoTestWolf");
                beast.SetTamed(true);
                Zdo(beast).Set(BeastTaming.BeastKey, 1);
                // BeastTag is added only once tagged is set, which happens for the second measure.
                if (tagged) beast.gameObject.AddComponent<BeastTag>();
                if (boost)
                {
                    Zdo(beast).Set(BeastTaming.BoostKey, 100f);
                    Zdo(beast).Set(BeastTaming.SummonHealthKey, 3f);
                    Zdo(beast).Set(BeastTaming.SummonDamageKey, 1.5f);
                }
                // The level is set four past the tamed cap, so the per-star settings have stars to
                // act on.
                Plugin.SetBeastLevel(beast, StarTiers.TamedMaxStars.Value + 4);
                return beast;
            }

            var (health, damage) = Ratio(Beast, (TestWorld.Entry("Beastmaster", "HealthPerStarAboveCap"), 0f, 2f),
                (TestWorld.Entry("Beastmaster", "DamagePerStarAboveCap"), 0f, 1f));
            // Only a rise is required here, not its size.
            Assert.True(health > 1.1f);
            Assert.True(damage > 1.1f);

            tagged = true;
            // The per-star settings are back at their kept values. The boosted beast stores a
            // boost of 100 with shares of 3 and 1.5. The asserted 6 and 3 are those shares
            // doubled.
            var (boosted, boostedDamage) = Ratio(Beast, () => boost = true);
            Assert.Equal(6f, boosted, 3);
            Assert.Equal(3f, boostedDamage, 3);
        }

        [Fact]
        public void TamingLowersStarsToTheTamedCapAndTamedHealthHasACeiling()
        {
            using var stars = TestWorld.SetUntilDisposed(StarTiers.Preset, DifficultyPreset.Easy);
            // No boar is born Armored, which would raise one of the two.
            using var plain = TestWorld.SetUntilDisposed("Affixes", "Enabled", false);
            var ceiling = TestWorld.Entry("Beastmaster", "TamedMaxHealth");
            var kept = ceiling.BoxedValue;
            // A boar of more stars than the tamed cap, tamed.
            Humanoid Tamed()
            {
                var creature = TestWorld.Creature("Boar");
                // The boar is rolled four stars past the cap. Taming brings its level down to the
                // cap plus one.
                Plugin.SetRolledLevel(creature, StarTiers.TamedMaxStars.Value + 4);
                creature.SetTamed(true);
                return creature;
            }
            try
            {
                // The first boar is measured with the ceiling at 0. A second boar, tamed under a
                // ceiling of half that health, comes out at exactly half.
                ceiling.BoxedValue = 0f;
                var first = Tamed();
                Assert.Equal(StarTiers.TamedMaxStars.Value + 1, first.GetLevel());
                float health = Numbers(first).Health;
                ceiling.BoxedValue = health / 2f;
                Assert.Equal(health / 2f, Numbers(Tamed()).Health, 3);
            }
            finally
            {
                ceiling.BoxedValue = kept;
            }
        }
    }
}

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
    public class CreatureFactorTests
    {
        public CreatureFactorTests() => Started.Ensure();

        private static ZDO Zdo(Character creature) => creature.GetComponent<ZNetView>().GetZDO();

        // The game sets up the creature's max health and starts one of its swings.
        private static (float Health, float Damage) Numbers(Humanoid creature)
        {
            creature.SetupMaxHealth();
            var attack = new Attack();
            Assert.True(attack.Start(creature, new ItemDrop.ItemData(), 0f));
            return (creature.GetMaxHealth(), attack.m_damageMultiplier);
        }

        // How much the creature's health and damage grow when the settings go from one value to the other.
        private static (float Health, float Damage) Ratio(Humanoid creature, params (ConfigEntryBase Entry, object From, object To)[] settings)
        {
            var kept = settings.Select(s => s.Entry.BoxedValue).ToArray();
            try
            {
                foreach (var s in settings) s.Entry.BoxedValue = s.From;
                var before = Numbers(creature);
                foreach (var s in settings) s.Entry.BoxedValue = s.To;
                var after = Numbers(creature);
                return (after.Health / before.Health, after.Damage / before.Damage);
            }
            finally
            {
                for (int i = 0; i < settings.Length; i++) settings[i].Entry.BoxedValue = kept[i];
            }
        }

        private static (float Health, float Damage) Ratio(Humanoid creature, Action change)
        {
            var before = Numbers(creature);
            change();
            var after = Numbers(creature);
            return (after.Health / before.Health, after.Damage / before.Damage);
        }

        private static void Gone(params Character[] creatures)
        {
            foreach (var creature in creatures) UnityEngine.Object.Destroy(creature.gameObject);
        }

        [Fact]
        public void FortressWardensTakeTheirHealthAndDamagePercent()
        {
            var creature = TestWorld.Creature("Skeleton");
            try
            {
                Zdo(creature).Set(Fortress.ZdoBoss, 1);
                var (health, damage) = Ratio(creature, (TestWorld.Entry("Fortress", "MiniBossHealthPercent"), 100f, 300f),
                    (TestWorld.Entry("Fortress", "MiniBossDamagePercent"), 100f, 200f));
                Assert.Equal(3f, health, 3);
                Assert.Equal(2f, damage, 3);
            }
            finally
            {
                Gone(creature);
            }
        }

        [Fact]
        public void CreaturesTakeTheirHomeBiomesHealthAndDamage()
        {
            var creature = TestWorld.Creature("Draugr");
            try
            {
                Zdo(creature).Set(BiomeSettings.ZdoBiome, (int)Heightmap.Biome.Swamp);
                var (health, damage) = Ratio(creature, (TestWorld.Entry("Biomes.Swamp", "HealthPercent"), 100, 200),
                    (TestWorld.Entry("Biomes.Swamp", "DamagePercent"), 100, 150));
                Assert.Equal(2f, health, 3);
                Assert.Equal(1.5f, damage, 3);
            }
            finally
            {
                Gone(creature);
            }
        }

        [Fact]
        public void ACreatureTheStarsLeaveAloneStartsWithItsBiomesHealth()
        {
            var far = new Vector3(-7000f, 40f, -7000f);
            var land = new GameObject("Heightmap");
            land.transform.position = far;
            land.AddComponent<Heightmap>().m_biome = Heightmap.Biome.Swamp;
            var percent = TestWorld.Entry("Biomes.Swamp", "HealthPercent");
            var kept = (StarTiers.Preset.Value, percent.BoxedValue);
            StarTiers.Preset.Value = DifficultyPreset.Vanilla;
            percent.BoxedValue = 200;
            Humanoid creature = null, outside = null;
            try
            {
                creature = TestWorld.Creature("Draugr", far);
                outside = TestWorld.Creature("Draugr", far + new Vector3(100f, 0f, 0f));
                Assert.Equal(1, creature.GetLevel());
                Assert.Equal(2f * outside.GetMaxHealth(), creature.GetMaxHealth(), 3);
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
            var creature = TestWorld.Creature("Greydwarf");
            var friend = new ZNetPeer { m_uid = 2L, m_playerName = "QuavetoTestFriend" };
            var undo = new List<Action>
            {
                TestWorld.Set("Multiplayer", "MinPlayers", 2), TestWorld.Set("Multiplayer", "HealthPercentPerPlayer", 100f),
                TestWorld.Set("Multiplayer", "DamagePercentPerPlayer", 50f),
            };
            try
            {
                // Alone the creature is as it is; once a friend has joined, each of the two players adds 100% health and 50% damage.
                var (health, damage) = Ratio(creature, () => ZNet.instance.GetPeers().Add(friend));
                Assert.Equal(3f, health, 3);
                Assert.Equal(2f, damage, 3);
            }
            finally
            {
                ZNet.instance.Disconnect(friend);
                TestWorld.Undo(undo);
                Gone(creature);
            }
        }

        [Fact]
        public void BossesTakeTheirOwnSectionsHealthAndDamage()
        {
            var boss = TestWorld.Creature("Eikthyr");
            try
            {
                var (health, damage) = Ratio(boss, (TestWorld.Entry("Bosses.Eikthyr", "HealthPercent"), 100, 400),
                    (TestWorld.Entry("Bosses.Eikthyr", "DamagePercent"), 100, 250));
                Assert.Equal(4f, health, 3);
                Assert.Equal(2.5f, damage, 3);
            }
            finally
            {
                Gone(boss);
            }
        }

        [Fact]
        public void DefeatedBossesGrowTheWorldsCreatures()
        {
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            var creature = TestWorld.Creature("Greydwarf");
            try
            {
                // The count of bosses defeated is read again once a second.
                Host.World.Step(60);
                var (health, damage) = Ratio(creature, (TestWorld.Entry("WorldGrowth", "HealthPercentPerBoss"), 0f, 100f),
                    (TestWorld.Entry("WorldGrowth", "DamagePercentPerBoss"), 0f, 50f));
                Assert.Equal(2f, health, 3);
                Assert.Equal(1.5f, damage, 3);
            }
            finally
            {
                Gone(creature);
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                Host.World.Step(60);
            }
        }

        [Fact]
        public void ArmoredCreaturesGainHealthAndAWarlordsAuraDamage()
        {
            var armored = TestWorld.Creature("Greydwarf");
            var warlord = TestWorld.Creature("Greydwarf_Elite");
            try
            {
                Zdo(armored).Set(Affixes.ZdoAffix, (int)Affix.Armored);
                Zdo(warlord).Set(Affixes.ZdoAffix, (int)Affix.Warlord);
                // The Warlords around are looked up again once a second.
                Host.World.Step(60);
                var (health, damage) = Ratio(armored, (TestWorld.Entry("Affixes.Armored", "HealthPercent"), 0, 200),
                    (TestWorld.Entry("Affixes.Warlord", "AuraDamagePercent"), 0f, 100f));
                Assert.Equal(3f, health, 3);
                Assert.Equal(2f, damage, 3);
            }
            finally
            {
                Gone(armored, warlord);
            }
        }

        [Fact]
        public void ChieftainsTakeTheirKindsHealthAndDamage()
        {
            var chieftain = TestWorld.Creature("Troll");
            try
            {
                Zdo(chieftain).Set(Chieftains.ZdoKind, "BlackForest");
                var (health, damage) = Ratio(chieftain, (TestWorld.Entry("Chieftains.BlackForest", "HealthPercent"), 100f, 300f),
                    (TestWorld.Entry("Chieftains.BlackForest", "DamagePercent"), 100f, 200f));
                Assert.Equal(3f, health, 3);
                Assert.Equal(2f, damage, 3);
            }
            finally
            {
                Gone(chieftain);
            }
        }

        [Fact]
        public void SpecialRaidMiniBossesTakeTheirHealthAndDamage()
        {
            var boss = TestWorld.Creature("Troll");
            try
            {
                Zdo(boss).Set(SpecialRaids.ZdoRaidBoss, true);
                var (health, damage) = Ratio(boss, (TestWorld.Entry("Raids.Special", "HealthPercent"), 100f, 500f),
                    (TestWorld.Entry("Raids.Special", "DamagePercent"), 100f, 300f));
                Assert.Equal(5f, health, 3);
                Assert.Equal(3f, damage, 3);
            }
            finally
            {
                Gone(boss);
            }
        }

        [Fact]
        public void BeastmastersBeastsGrowPastTheTamedCapAndByTheirBoostAndShare()
        {
            var beast = TestWorld.Creature("Wolf");
            try
            {
                beast.SetTamed(true);
                Zdo(beast).Set(BeastTaming.BeastKey, 1);
                Plugin.SetBeastLevel(beast, StarTiers.TamedMaxStars.Value + 4);
                var (health, damage) = Ratio(beast, (TestWorld.Entry("Beastmaster", "HealthPerStarAboveCap"), 0f, 2f),
                    (TestWorld.Entry("Beastmaster", "DamagePerStarAboveCap"), 0f, 1f));
                Assert.True(health > 1.1f);
                Assert.True(damage > 1.1f);

                beast.gameObject.AddComponent<BeastTag>();
                var (boosted, boostedDamage) = Ratio(beast, () =>
                {
                    Zdo(beast).Set(BeastTaming.BoostKey, 100f);
                    Zdo(beast).Set(BeastTaming.SummonHealthKey, 3f);
                    Zdo(beast).Set(BeastTaming.SummonDamageKey, 1.5f);
                });
                Assert.Equal(6f, boosted, 3);
                Assert.Equal(3f, boostedDamage, 3);
            }
            finally
            {
                Gone(beast);
            }
        }

        [Fact]
        public void TamingLowersStarsToTheTamedCapAndTamedHealthHasACeiling()
        {
            var creature = TestWorld.Creature("Boar");
            var ceiling = TestWorld.Entry("Beastmaster", "TamedMaxHealth");
            var kept = ceiling.BoxedValue;
            try
            {
                Plugin.SetRolledLevel(creature, StarTiers.TamedMaxStars.Value + 4);
                creature.SetTamed(true);
                Assert.Equal(StarTiers.TamedMaxStars.Value + 1, creature.GetLevel());

                ceiling.BoxedValue = 0f;
                float health = Numbers(creature).Health;
                ceiling.BoxedValue = health / 2f;
                Assert.Equal(health / 2f, Numbers(creature).Health, 3);
            }
            finally
            {
                ceiling.BoxedValue = kept;
                Gone(creature);
            }
        }
    }
}

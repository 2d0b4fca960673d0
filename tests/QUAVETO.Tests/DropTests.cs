/*
 * Kills test creatures with given drop lists and counts the names of what comes out, checking
 * biome and affix loot percents, the loot-multiplier cap, the boss multiplier, boss idols, gems
 * and gear, star idols, chieftain drops and the Mistlands extras. Each test saves every setting it
 * changes and puts it back in finally. Every object a test makes lands in _made and is destroyed
 * in Dispose, so land pieces and creatures do not leak into other tests of the "mod" collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The loot factors and extra drops the start applies to what a killed creature drops.
    [Collection("mod")]
    public class DropTests : IDisposable
    {
        /// <summary>
        /// Everything a test makes, from land pieces to creatures to what KillForDrops adds to it;
        /// Dispose destroys them all through ZNetScene.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        public DropTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) ZNetScene.instance.Destroy(go);
        }

        private static ConfigFile Config => Plugin.Instance.Config;

        // A piece of the game's land of one biome around the world's centre.
        private void Land(Heightmap.Biome biome)
        {
            var land = new GameObject("Heightmap");
            land.AddComponent<Heightmap>().m_biome = biome;
            _made.Add(land);
        }

        // A creature of this level on that land, beyond the reach of a death blast of its affix from the player.
        private Humanoid Creature(string name, int level)
        {
            var creature = TestWorld.Creature(name, new Vector3(20f, 0f, 0f));
            // The level is set before the kill, so the drop code sees the creature's stars when it
            // runs.
            Plugin.SetRolledLevel(creature, level);
            _made.Add(creature.gameObject);
            return creature;
        }

        // The creature, given these drops, killed: the names of what it drops.
        private List<string> Drops(Character creature, params string[] items) =>
            TestWorld.KillForDrops(creature, _made, items.Select(ObjectDB.instance.GetItemPrefab).ToArray());

        private static int Count(List<string> drops, Func<string, bool> name) => drops.Count(name);

        /// <summary>
        /// A drop counts as a gem when its name equals the prefab name of any gem; the
        /// null-conditional skips gems without a prefab rather than throwing.
        /// </summary>
        private static int GemsIn(List<string> drops) =>
            drops.Count(n => Gems.All.Any(g => Gems.PrefabOf(g)?.name == n));

        [Fact]
        public void BiomeAndAffixLootMultiplyACreaturesDropsUpToTheCap()
        {
            var biome = TestWorld.Setting<int>("Biomes.Mistlands", "LootPercent");
            var armored = Affixes.Of(Affix.Armored).LootPercent;
            int biomeBefore = biome.Value, armoredBefore = armored.Value;
            float cap = StarTiers.MaxLootMultiplier.Value;
            // Worked example: one Carapace times 300 percent for the biome times 200 percent for
            // Armored gives six, below the cap of ten.
            biome.Value = 300;
            armored.Value = 200;
            StarTiers.MaxLootMultiplier.Value = 10f;
            try
            {
                // The land is placed before the creature, so the Seeker stands in the Mistlands
                // when its drops are worked out.
                Land(Heightmap.Biome.Mistlands);
                var seeker = Creature("Seeker", 1);
                Affixes.Force(seeker, Affix.Armored);
                Assert.Equal(6, Count(Drops(seeker, "Carapace"), n => n == "Carapace"));
                // With the cap lowered to four, the same six Carapace are cut to four.
                StarTiers.MaxLootMultiplier.Value = 4f;
                var capped = Creature("Seeker", 1);
                Affixes.Force(capped, Affix.Armored);
                Assert.Equal(4, Count(Drops(capped, "Carapace"), n => n == "Carapace"));
            }
            finally
            {
                biome.Value = biomeBefore;
                armored.Value = armoredBefore;
                StarTiers.MaxLootMultiplier.Value = cap;
            }
        }

        [Fact]
        public void BossesTakeTheBossMultiplierTimesTheirLootPercent()
        {
            var percent = TestWorld.Setting<int>("Bosses.Eikthyr", "LootPercent");
            int percentBefore = percent.Value;
            float multiplier = StarTiers.BossLootMultiplier.Value;
            percent.Value = 300;
            StarTiers.BossLootMultiplier.Value = 2f;
            try
            {
                // Three hundred percent times the boss multiplier of two turns one LeatherScraps
                // into six.
                Assert.Equal(6, Count(Drops(Creature("Eikthyr", 1), "LeatherScraps"), n => n == "LeatherScraps"));
                // The same kind the game does not count as a boss: its percent without the boss multiplier.
                var plain = Creature("Eikthyr", 1);
                plain.m_boss = false;
                Assert.Equal(3, Count(Drops(plain, "LeatherScraps"), n => n == "LeatherScraps"));
            }
            finally
            {
                percent.Value = percentBefore;
                StarTiers.BossLootMultiplier.Value = multiplier;
            }
        }

        [Fact]
        public void BossesDropTheirIdolsGemsAndGearOnTopOfTheirLoot()
        {
            var idols = TestWorld.Setting<string>("BossIdols", "gd_king");
            var gems = TestWorld.Setting<string>("BossGems", "gd_king");
            // Gear chance entries are found by a section ending in "| BossGear" and a key ending
            // in "ChancePercent"; the cast assumes each of them is a float entry.
            var gear = Config.Keys.Where(d => d.Section.EndsWith("| BossGear") && d.Key.EndsWith("ChancePercent")).Select(d => (ConfigEntry<float>)Config[d]).ToList();
            string idolsBefore = idols.Value, gemsBefore = gems.Value;
            // The old values are kept in the same order as the gear list, so the restore loop can
            // match them up by index.
            var gearBefore = gear.Select(g => g.Value).ToList();
            idols.Value = "1:5";
            gems.Value = "100";
            // Every chance at one hundred percent makes each gear piece drop; the assert expects
            // three Thorned items among them.
            gear.ForEach(g => g.Value = 100f);
            try
            {
                var drops = Drops(Creature("gd_king", 1), "TrophyTheElder");
                Assert.Equal(10, Count(drops, n => n.StartsWith("Upgrader1")));
                Assert.Equal(1, GemsIn(drops));
                Assert.Equal(3, Count(drops, n => n.Contains("Thorned")));
            }
            finally
            {
                idols.Value = idolsBefore;
                gems.Value = gemsBefore;
                for (int i = 0; i < gear.Count; i++) gear[i].Value = gearBefore[i];
            }
        }

        [Fact]
        public void CreaturesWithStarsDropTheirBiomesIdol()
        {
            string chances = StarTiers.IdolChanceByBiome.Value;
            // One value for each of eight biomes, all one hundred, so a starred creature always
            // drops its idol.
            StarTiers.IdolChanceByBiome.Value = "100, 100, 100, 100, 100, 100, 100, 100";
            try
            {
                Land(Heightmap.Biome.Meadows);
                // The level is one above the preset's top star count; in the Meadows the test
                // expects exactly one Upgrader0 idol.
                var drops = Drops(Creature("Greydwarf", StarTiers.PresetMaxStars() + 1));
                Assert.Equal(1, Count(drops, n => n.StartsWith("Upgrader0")));
            }
            finally
            {
                StarTiers.IdolChanceByBiome.Value = chances;
            }
        }

        [Fact]
        public void ChieftainsDropGemsAndIdols()
        {
            var troll = Creature("Troll", 1);
            // A chieftain is a creature whose ZDO names its kind.
            troll.GetComponent<ZNetView>().GetZDO().Set(Chieftains.ZdoKind, "BlackForest");
            var drops = Drops(troll);
            // The gem count is random, so only a range of one to three is asserted.
            Assert.InRange(GemsIn(drops), 1, 3);
            Assert.True(Count(drops, n => n.StartsWith("Upgrader1")) > 0);
        }

        [Fact]
        public void GolemsAndMistCreaturesDropTheirExtrasByStars()
        {
            Land(Heightmap.Biome.Mistlands);
            // These drops scale with stars and are random, so at three stars only a range is
            // checked: four to eight Silver and six to eight Sap.
            Assert.InRange(Count(Drops(Creature("StoneGolem", 3)), n => n == "Silver"), 4, 8);
            Assert.InRange(Count(Drops(Creature("DvergerMage", 3)), n => n == "Sap"), 6, 8);
        }
    }
}

/*
 * Builds creatures, land, raids and spawners far from the player and checks how the mod changes
 * what the game produces. The tests cover raid health and stars, affixes at spawn, a special
 * raid's extra boss and the spawn numbers of one pass. They also cover rerolls when star settings
 * change, the map's explore radius, the star row over a health bar and gear raised by a defeated
 * boss. Every object made goes through Made so Dispose can destroy it. Settings go through
 * SetUntilDisposed, so each gets its old value back at the end of its using block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QUAVETO.Tests
{
    // The spawn hooks and the other moments the start applies: the world's spawner, its rate, the star rolls, the map, the star look and the gear.
    [Collection("mod")]
    public class SpawnTests : IDisposable
    {
        // Far from the player and from what other tests make.
        private static readonly Vector3 Far = new Vector3(5000f, 40f, 5000f);
        private readonly List<UnityEngine.Object> _made = new List<UnityEngine.Object>();

        public SpawnTests() => Started.Ensure();

        public void Dispose()
        {
            // Unity's null check skips objects that are already destroyed.
            foreach (var made in _made)
                if (made != null) UnityEngine.Object.Destroy(made);
        }

        private T Made<T>(T made) where T : UnityEngine.Object
        {
            // A component is stored as its GameObject, so Dispose destroys the whole object and
            // not the component alone.
            _made.Add(made is Component c ? c.gameObject : (UnityEngine.Object)made);
            return made;
        }

        // A creature prefab the host lacks, as the game keeps it: asleep under an inactive holder.
        private GameObject Prefab(string name)
        {
            var holder = Made(new GameObject("Prefabs"));
            // Because the holder is inactive, the prefab stays inactive, and only copies made from
            // it become live characters.
            holder.SetActive(false);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Humanoid>();
            return prefab;
        }

        // Land of a biome around a spot, above the water.
        private void Land(Heightmap.Biome biome, Vector3 at)
        {
            var land = Made(new GameObject("Land"));
            land.transform.position = at;
            // The biome tests spawn at this same spot, so their biome settings reach the spawns
            // through this heightmap.
            land.AddComponent<Heightmap>().m_biome = biome;
        }

        // The raid the event system runs now.
        private void Raid(string name)
        {
            var events = Made(new GameObject("RandEventSystem").AddComponent<RandEventSystem>());
            // Only the active event's name is set; the tests choose the raid by that name.
            events.m_activeEvent = new RandomEvent { m_name = name };
        }

        // The world's spawner puts one of the prefab at a spot; the creatures that came of it.
        private List<Character> Spawn(GameObject prefab, Vector3 at, bool eventSpawner)
        {
            // Characters present before the spawn are set aside, so the returned list holds only
            // new ones, including any extra that comes with the spawn.
            var before = new HashSet<Character>(Character.GetAllCharacters());
            var system = Made(new GameObject("SpawnSystem").AddComponent<SpawnSystem>());
            system.Spawn(new SpawnSystem.SpawnData { m_prefab = prefab }, at, eventSpawner);
            var spawned = Character.GetAllCharacters().Where(c => !before.Contains(c)).ToList();
            foreach (var character in spawned) Made(character.gameObject);
            return spawned;
        }

        private Humanoid Creature(string name)
        {
            var go = Made(new GameObject(name));
            go.AddComponent<ZNetView>();
            var creature = go.AddComponent<Humanoid>();
            Host.World.Step();
            return creature;
        }

        [Fact]
        public void RaidersTakeTheirRaidsBiomeHealthAndStars()
        {
            var draugr = Prefab("Draugr");
            Raid("army_bonemass");
            // Vanilla leaves the levels to the game, so the two health readings differ only by the
            // Swamp percent.
            using (TestWorld.SetUntilDisposed(StarTiers.Preset, DifficultyPreset.Vanilla))
            {
                float plain;
                // No land is placed here, so the army_bonemass raid is what brings the Swamp
                // setting to these draugr; 300% against 100% then triples the maximum health.
                using (TestWorld.SetUntilDisposed("Biomes.Swamp", "HealthPercent", 100))
                    plain = Spawn(draugr, Far, true).Single().GetMaxHealth();
                using (TestWorld.SetUntilDisposed("Biomes.Swamp", "HealthPercent", 300))
                    Assert.Equal(plain * 3f, Spawn(draugr, Far, true).Single().GetMaxHealth(), 3);
            }
            using (TestWorld.SetUntilDisposed(StarTiers.Preset, DifficultyPreset.Easy))
            using (TestWorld.SetUntilDisposed("Difficulty.Easy", "RaidMinStars", 10))
            using (TestWorld.SetUntilDisposed("Difficulty.Easy", "RaidMaxStars", 10))
            {
                // With RaidMinStars and RaidMaxStars both at 10 there is one possible roll, 10
                // stars, which reads as level 11 after a step.
                var raider = Spawn(draugr, Far, true).Single();
                Host.World.Step();
                Assert.Equal(11, raider.GetLevel());
            }
        }

        [Fact]
        public void SpawnedCreaturesAreBornSpecialAtOnce()
        {
            Land(Heightmap.Biome.BlackForest, Far);
            using (TestWorld.SetUntilDisposed("Biomes.BlackForest", "AffixChance", 100))
            {
                var greydwarf = Spawn(ZNetScene.instance.GetPrefab("Greydwarf"), Far, false).Single();
                // With an AffixChance of 100, the greydwarf has its affix straight from Spawn,
                // with no world step in between.
                Assert.NotEqual(Affix.None, Affixes.AffixOf(greydwarf));
            }
        }

        [Fact]
        public void SpecialRaidsBringTheirMiniBoss()
        {
            Land(Heightmap.Biome.Plains, Far);
            Raid("quaveto_tests_special");
            using (TestWorld.SetUntilDisposed("Raids.Special", "Enabled", true))
            using (TestWorld.SetUntilDisposed("Raids.Special", "Mode", SpecialRaidMode.Chance))
            using (TestWorld.SetUntilDisposed("Raids.Special", "ChancePercent", 100f))
            using (TestWorld.SetUntilDisposed("Raids.Special", "Events", ""))
            using (TestWorld.SetUntilDisposed("Raids.Special", "Bosses", "Plains"))
            {
                // A chance of 100 on Plains land, with Plains in the boss list, makes the one
                // goblin spawn come with a GoblinBrute, two characters in all.
                var spawned = Spawn(ZNetScene.instance.GetPrefab("Goblin"), Far, true);
                Assert.Equal(2, spawned.Count);
                Assert.Contains(spawned, c => Utils.GetPrefabName(c.gameObject) == "GoblinBrute");
            }
        }

        /// <summary>
        /// The field is static because the Harmony postfix that writes it must be static; it holds
        /// the first spawner's numbers as seen inside the pass.
        /// </summary>
        private static (int Max, float Interval) _seen;

        // Sees the spawn numbers the game's pass works with.
        private static void SeeSpawnList(List<SpawnSystem.SpawnData> spawners) => _seen = (spawners[0].m_maxSpawned, spawners[0].m_spawnInterval);

        [Fact]
        public void SpawningFollowsTheBiomeAndTheWorldsGrowthForOnePass()
        {
            Land(Heightmap.Biome.BlackForest, Far);
            var system = Made(new GameObject("SpawnSystem").AddComponent<SpawnSystem>());
            system.transform.position = Far;
            // One spawner of 10 at an interval of 100 is the base that the factors act on.
            var spawners = new List<SpawnSystem.SpawnData> { new SpawnSystem.SpawnData { m_maxSpawned = 10, m_spawnInterval = 100f } };
            var harmony = new Harmony("quaveto.tests.spawns");
            var pass = AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList));
            var see = AccessTools.Method(typeof(SpawnTests), nameof(SeeSpawnList));
            harmony.Patch(pass, postfix: new HarmonyMethod(see));
            try
            {
                using (TestWorld.SetUntilDisposed("Biomes.BlackForest", "SpawnPercent", 200))
                using (TestWorld.SetUntilDisposed("WorldGrowth", "SpawnPercentPerBoss", 10f))
                using (TestWorld.SetUntilDisposed("WorldGrowth", "SpawnPresets", "Easy, Normal, Hard, Unthinkable"))
                using (Boss("defeated_eikthyr"))
                {
                    system.UpdateSpawnList(spawners, false);
                    // The 200% biome rate and one boss at 10% give 2.2, so 10 becomes 22 and the
                    // interval of 100 becomes about 45.45.
                    Assert.Equal(22, _seen.Max);
                    Assert.Equal(100f / 2.2f, _seen.Interval, 3);
                    // The list passed in still holds 10 and 100, so the raise exists only for this
                    // pass.
                    Assert.Equal((10, 100f), (spawners[0].m_maxSpawned, spawners[0].m_spawnInterval));
                }
            }
            finally
            {
                // Only this test's postfix comes off UpdateSpawnList.
                harmony.Unpatch(pass, see);
            }
        }

        // A boss of [Levels] BossKeys defeated in the world, counted by the mod; taken back when disposed.
        private static IDisposable Boss(string key)
        {
            ZoneSystem.instance.SetGlobalKey(key);
            // 160 steps let the mod count the key, and the Restore steps as long again after
            // removing it.
            Host.World.Step(160);
            return new TestWorld.Restore(() =>
            {
                ZoneSystem.instance.RemoveGlobalKey(key);
                Host.World.Step(160);
            });
        }

        [Fact]
        public void ChangedStarsRollLoadedCreaturesAgainButKeepTheModsOwn()
        {
            using (TestWorld.SetUntilDisposed(StarTiers.Preset, DifficultyPreset.Easy))
            {
                var wild = Creature("Greydwarf");
                var own = Creature("Greydwarf");
                // A level of 2 set through SetRolledLevel is kept when the stars change, while the
                // other greydwarf is rolled again.
                Plugin.SetRolledLevel(own, 2);
                // Past the preset's top: every roll gives 12 stars now.
                using (TestWorld.SetUntilDisposed("Difficulty.Easy", "MinStars", 12))
                {
                    // Wild reads 13, that is 12 stars plus one, right after the setting changes
                    // and without a world step.
                    Assert.Equal(13, wild.GetLevel());
                    Assert.Equal(2, own.GetLevel());
                }
            }
        }

        [Fact]
        public void TheMapOpensFartherWithTheExplorerSkill()
        {
            var map = Minimap.instance;
            var player = Player.m_localPlayer;
            var putBack = TestWorld.SetSkill(Explorer.Skill, 50f);
            try
            {
                using (TestWorld.SetUntilDisposed("Explorer", "FootPercent", 100f))
                {
                    // Explorer 50 with a FootPercent of 100 turns the asked radius of 100 into
                    // 150.
                    map.Explore(player.transform.position, 100f);
                    Assert.Equal(150f, map.m_lastExplored.Value, 3);
                }
            }
            finally
            {
                putBack();
            }
        }

        [Fact]
        public void StarsOverTheHealthBarShowTheirPlaceInTheirColour()
        {
            var creature = Creature("Greydwarf");
            Plugin.SetRolledLevel(creature, 8);
            // A step lets the EnemyHud hold a bar for this creature before m_huds is read.
            Host.World.Step();
            // The bar over the creature near the player: its row of level marks.
            var row = UnityEngine.Object.FindObjectsByType<EnemyHud>(FindObjectsSortMode.None).Single().m_huds[creature].m_level3;
            // 7 stars: the second colour, two of its five shown.
            var stars = Enumerable.Range(0, row.childCount).Select(i => row.GetChild(i)).ToList();
            // Level 8 is 7 stars; at five to a colour, the first colour takes five and the last
            // two light two of the second colour's marks.
            Assert.Equal(new[] { true, true, false, false, false }, stars.Select(s => s.gameObject.activeSelf));
            // Every mark, shown or hidden, takes the second colour, whose green channel is 0.25.
            Assert.All(stars, s => Assert.Equal(0.25f, s.GetComponent<Image>().color.g, 3));
        }

        [Fact]
        public void ADefeatedBossRaisesCraftedGear()
        {
            // The idol marks the recipes made here, and finally removes every recipe that uses it.
            var idol = Made(new GameObject("Upgrader0Wood")).AddComponent<ItemDrop>();
            var sword = Gear("QuavetoTestSword", ItemDrop.ItemData.ItemType.OneHandedWeapon, idol);
            sword.m_shared.m_skillType = Skills.SkillType.Swords;
            sword.m_shared.m_damages.m_slash = 40f;
            var chest = Gear("QuavetoTestChest", ItemDrop.ItemData.ItemType.Chest, idol);
            chest.m_shared.m_armor = 50f;
            try
            {
                // Any change of the gear percent writes the gear numbers: these are the ones with no boss.
                using (TestWorld.SetUntilDisposed("WorldGrowth", "GearPercentPerBoss", 10f))
                {
                    float slash = sword.m_shared.m_damages.m_slash, armor = chest.m_shared.m_armor;
                    using (Boss("defeated_eikthyr"))
                    {
                        // One boss at 10% raises slash 40 to 44, while armour is rounded and goes
                        // from 50 to 55.
                        Assert.Equal(slash * 1.1f, sword.m_shared.m_damages.m_slash, 3);
                        Assert.Equal(Mathf.Round(armor * 1.1f), chest.m_shared.m_armor);
                    }
                    // Removing the key brings slash back to its baseline.
                    Assert.Equal(slash, sword.m_shared.m_damages.m_slash, 3);
                }
            }
            finally
            {
                ObjectDB.instance.m_recipes.RemoveAll(r => r.m_resources.Any(x => x.m_resItem == idol));
            }
        }

        // A crafted item whose recipe costs an idol of its tier.
        private ItemDrop.ItemData Gear(string name, ItemDrop.ItemData.ItemType type, ItemDrop idol)
        {
            var item = Made(new GameObject(name)).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = name;
            item.m_itemData.m_shared.m_itemType = type;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = item;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = idol } };
            // The recipe in ObjectDB is what ties the item to the idol; the test's finally takes
            // it out again.
            ObjectDB.instance.m_recipes.Add(recipe);
            return item.m_itemData;
        }
    }
}

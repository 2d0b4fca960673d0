/*
 * Tests that each defeated boss, marked by the defeated_eikthyr global key, changes what the
 * world's spawner makes: a Black Forest creature's affix chance, and a Bonecaller joining night
 * spawns. Spawn runs a fresh SpawnSystem at Far and returns only the characters that appeared.
 * Defeated sets the key and steps the host world before and after the test body. Each test stores
 * the settings it changes and restores them in finally blocks. Dispose destroys the spawners and
 * creatures the tests made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Each boss defeated adds to the special creatures' chance and brings Hel's Bonecaller with night spawns.
    [Collection("mod")]
    public class WorldGrowthTests : IDisposable
    {
        // Far from the player and from what other tests make.
        private static readonly Vector3 Far = new Vector3(4000f, 40f, -4000f);
        private readonly List<GameObject> _made = new List<GameObject>();

        public WorldGrowthTests() => Started.Ensure();

        public void Dispose()
        {
            // Unity's null comparison is true for objects already destroyed, so these are skipped.
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
        }

        // The world's spawner puts one of the prefab at the spot, away from raids; the creatures that came of it.
        private List<Character> Spawn(GameObject prefab)
        {
            // Characters from before the spawn are left out of the result, so only this spawn's
            // creatures are returned and later destroyed.
            var before = new HashSet<Character>(Character.GetAllCharacters());
            var system = new GameObject("SpawnSystem").AddComponent<SpawnSystem>();
            _made.Add(system.gameObject);
            system.Spawn(new SpawnSystem.SpawnData { m_prefab = prefab }, Far, false);
            var spawned = Character.GetAllCharacters().Where(c => !before.Contains(c)).ToList();
            _made.AddRange(spawned.Select(c => c.gameObject));
            return spawned;
        }

        // One boss defeated while the test runs, past the mod's count caches.
        private static void Defeated(Action test)
        {
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            // Stepping after the key changes lets the boss count take effect before the test body
            // runs, and again after it is removed.
            Host.World.Step(160);
            try
            {
                test();
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                Host.World.Step(160);
            }
        }

        [Fact]
        public void EachBossDefeatedAddsItsAffixPercentToTheBiomesChance()
        {
            var land = new GameObject("Land");
            _made.Add(land);
            land.transform.position = Far;
            land.AddComponent<Heightmap>().m_biome = Heightmap.Biome.BlackForest;
            var chance = TestWorld.Setting<int>("Biomes.BlackForest", "AffixChance");
            var bonus = TestWorld.Setting<float>("WorldGrowth", "AffixPercentPerBoss");
            var (keptChance, keptBonus) = (chance.Value, bonus.Value);
            // With the chance at 0, no boss gives no affix; one boss gives 0 + 100 = 100 percent,
            // so an affix is certain.
            chance.Value = 0;
            bonus.Value = 100f;
            try
            {
                var greydwarf = ZNetScene.instance.GetPrefab("Greydwarf");
                // Single also checks that the spawner made exactly one creature.
                Assert.Equal(Affix.None, Affixes.AffixOf(Spawn(greydwarf).Single()));
                // No Bonecaller comes along by night.
                using var none = TestWorld.SetUntilDisposed("WorldGrowth", "BonecallerPercentPerBoss", 0f);
                Defeated(() => Assert.NotEqual(Affix.None, Affixes.AffixOf(Spawn(greydwarf).Single())));
            }
            finally
            {
                chance.Value = keptChance;
                bonus.Value = keptBonus;
            }
        }

        [Fact]
        public void NightSpawnsBringOneBonecallerAtATime()
        {
            var percent = TestWorld.Setting<float>("WorldGrowth", "BonecallerPercentPerBoss");
            float kept = percent.Value;
            percent.Value = 100f;
            // Night: the world's clock stands early in a long day.
            long dayLength = EnvMan.instance.m_dayLengthSec;
            // At 1000 seconds the day becomes 11600 seconds long, so the clock is under a tenth of
            // the way through it.
            EnvMan.instance.m_dayLengthSec = (long)(ZNet.instance.GetTimeSeconds() * 8) + 3600L;
            try
            {
                var greydwarf = ZNetScene.instance.GetPrefab("Greydwarf");
                Assert.True(EnvMan.IsNight());
                Assert.DoesNotContain(Spawn(greydwarf), Bonecaller.Is);
                Defeated(() =>
                {
                    Assert.Single(Spawn(greydwarf), Bonecaller.Is);
                    // The first Bonecaller is still alive here, so a second night spawn must not
                    // bring another.
                    Assert.DoesNotContain(Spawn(greydwarf), Bonecaller.Is);
                });
            }
            finally
            {
                EnvMan.instance.m_dayLengthSec = dayLength;
                percent.Value = kept;
            }
        }
    }
}

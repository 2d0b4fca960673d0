/*
 * Lays a Mistlands heightmap and a Meadows heightmap far from the player, 200 apart. A wild seeker
 * and a tamed seeker go on the Mistlands one and a wild seeker on the Meadows one. Each gets one
 * AI update and the test reads their ranges. The player is then moved next to the hunter to check
 * that the trail is kept, and every object made is destroyed in Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [NightHunt]: at night the creatures of the listed biomes see and hear farther and keep a player's trail.
    [Collection("mod")]
    public class NightHuntTests : IDisposable
    {
        private static readonly Vector3 Far = new Vector3(-6000f, 40f, 6000f);
        private readonly List<GameObject> _made = new List<GameObject>();

        public NightHuntTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
        }

        private void Land(Heightmap.Biome biome, Vector3 at)
        {
            var land = new GameObject("Land");
            land.transform.position = at;
            land.AddComponent<Heightmap>().m_biome = biome;
            _made.Add(land);
        }

        private MonsterAI Monster(Vector3 at, bool tamed = false)
        {
            var go = new GameObject("Seeker");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            var ai = go.AddComponent<MonsterAI>();
            var creature = go.AddComponent<Humanoid>();
            if (tamed) creature.SetTamed(true);
            // Base ranges of 30 and 20, so the night boost reads as 39 and 26 below.
            ai.m_viewRange = 30f;
            ai.m_hearRange = 20f;
            _made.Add(go);
            return ai;
        }

        [Fact]
        public void WildCreaturesOfTheListedBiomesSeeFartherAtNightAndKeepTheTrail()
        {
            // The world's first quarter day is night.
            Assert.True(EnvMan.IsNight());
            Land(Heightmap.Biome.Mistlands, Far);
            Land(Heightmap.Biome.Meadows, Far + new Vector3(200f, 0f, 0f));
            var hunter = Monster(Far);
            var pet = Monster(Far, tamed: true);
            var meadow = Monster(Far + new Vector3(200f, 0f, 0f));
            hunter.m_targetCreature = Player.m_localPlayer;
            hunter.m_timeSinceSensedTargetCreature = 5f;
            foreach (var ai in new[] { hunter, pet, meadow }) ai.UpdateAI(0.02f);

            // Both ranges grow by the same factor of 1.3: 30 becomes 39 and 20 becomes 26.
            Assert.Equal(39f, hunter.m_viewRange, 3);
            Assert.Equal(26f, hunter.m_hearRange, 3);
            // The tamed seeker and the one in the Meadows keep the base 30.
            Assert.Equal((30f, 30f), (pet.m_viewRange, meadow.m_viewRange));
            // The player is far off: the trail is lost as in the game.
            Assert.Equal(5f, hunter.m_timeSinceSensedTargetCreature);

            var player = Player.m_localPlayer.transform;
            var home = player.position;
            // The player now stands twenty units from the hunter, within its night ranges, so the
            // sensed timer drops back to zero.
            player.position = Far + new Vector3(20f, 0f, 0f);
            try
            {
                hunter.UpdateAI(0.02f);
                Assert.Equal(0f, hunter.m_timeSinceSensedTargetCreature);
            }
            finally
            {
                // Put back in finally so the other tests find the player where he was.
                player.position = home;
            }
        }
    }
}

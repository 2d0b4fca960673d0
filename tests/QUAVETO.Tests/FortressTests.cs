/*
 * Builds bare walls and a spawner, then checks the fortress rules the mod applies to them through
 * the game's own calls. WearNTear.Damage and CanBeRemoved are tested on a piece carrying
 * Fortress.ZdoTag and a mode in Fortress.ZdoHit. The nest piece on the fortress hammer is placed
 * and must spawn greydwarfs, and a Humanoid whose ZDO carries Fortress.ZdoBoss must grow and gain
 * a name prefix. Each test records what it creates in _made, and Dispose destroys what is still
 * alive and steps the host world once so the destruction has taken effect before the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // A fortress's own pieces by their protection mode (invulnerable, siege-only or normal, never removed by a player), and its wardens.
    [Collection("mod")]
    public class FortressTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public FortressTests() => Started.Ensure();

        public void Dispose()
        {
            // A GameObject already destroyed compares equal to null in Unity and is skipped.
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            // Unity's Destroy takes effect at the end of a frame, so one step lets the removals
            // happen here.
            Host.World.Step();
        }

        // A wall of 100 health, of a fortress in this mode, or of nobody's.
        private WearNTear Wall(int? mode)
        {
            var go = new GameObject("stone_wall_2x1");
            _made.Add(go);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
            var wall = go.AddComponent<WearNTear>();
            // A null mode leaves the ZDO unmarked, giving an ordinary wall to compare with.
            if (mode.HasValue)
            {
                var zdo = go.GetComponent<ZNetView>().GetZDO();
                zdo.Set(Fortress.ZdoTag, 1);
                zdo.Set(Fortress.ZdoHit, mode.Value);
            }
            return wall;
        }

        /// <summary>
        /// Deals 30 blunt of the given hit type and returns the share of health left: a 100-health
        /// wall that takes it all reads 0.7.
        /// </summary>
        private static float Hit(WearNTear wall, HitData.HitType type)
        {
            wall.Damage(new HitData { m_hitType = type, m_damage = { m_blunt = 30f } });
            return wall.GetHealthPercentage();
        }

        [Fact]
        public void FortressPiecesTakeOnlyTheHitsTheirModeAllows()
        {
            // An unmarked wall loses 30 of its 100 health.
            Assert.Equal(0.7f, Hit(Wall(null), HitData.HitType.PlayerHit), 3);

            var invulnerable = Wall(Fortress.ModeInvulnerable);
            // Invulnerable ignores even a catapult and cannot be removed.
            Assert.Equal(1f, Hit(invulnerable, HitData.HitType.Catapult), 3);
            Assert.False(invulnerable.CanBeRemoved());

            var siege = Wall(Fortress.ModeSiege);
            // A siege-only piece ignores the player but takes the full catapult hit.
            Assert.Equal(1f, Hit(siege, HitData.HitType.PlayerHit), 3);
            Assert.Equal(0.7f, Hit(siege, HitData.HitType.Catapult), 3);

            // Normal mode behaves like an unmarked wall.
            Assert.Equal(0.7f, Hit(Wall(Fortress.ModeNormal), HitData.HitType.PlayerHit), 3);
        }

        [Fact]
        public void TheFortressHammerOffersTheGamesNestAndAPlacedNestSpawns()
        {
            var table = ObjectDB.instance.GetItemPrefab(Fortress.HammerPrefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            var nest = table.m_pieces.Single(piece => piece.name == "QUAVETO_FortNest_Spawner_GreydwarfNest");
            // A one-second spawn interval, reset when the using scope ends.
            using var interval = TestWorld.SetUntilDisposed("Fortress", "SpawnIntervalSeconds", 1f);
            // The nest is placed 60 m off the player in both x and z.
            var at = Player.m_localPlayer.transform.position + new Vector3(-60f, 0f, 60f);
            _made.Add(UnityEngine.Object.Instantiate(nest, at, Quaternion.identity));
            Host.World.Step(60);
            // Only greydwarfs within 10 m of the nest count, and they join _made so Dispose
            // removes them.
            var spawned = Character.GetAllCharacters().Where(c => c.name.StartsWith("Greydwarf") && Vector3.Distance(c.transform.position, at) < 10f).ToList();
            _made.AddRange(spawned.Select(c => c.gameObject));
            Assert.NotEmpty(spawned);
        }

        [Fact]
        public void AWardenLoadsLargerAndNamedAsOne()
        {
            var scale = TestWorld.Setting<float>("Fortress", "MiniBossScalePercent");
            var kept = scale.Value;
            // A 150 percent scale, put back in the finally.
            scale.Value = 150f;
            try
            {
                // The warden's object comes with its mark already in its ZDO.
                // A body of its own name: the scene's skeleton would start before its mark is in.
                var go = new GameObject("QuavetoTestWarden");
                _made.Add(go);
                go.AddComponent<ZNetView>().GetZDO().Set(Fortress.ZdoBoss, 1);
                var warden = go.AddComponent<Humanoid>();
                warden.m_name = "Skeleton";
                // MiniBossScalePercent 150 gives a local scale of 1.5.
                Assert.Equal(1.5f, go.transform.localScale.x, 3);
                // The warden's hover name is its own name with "Warden " before it.
                Assert.Equal("Warden Skeleton", warden.GetHoverName());
            }
            finally
            {
                scale.Value = kept;
            }
        }
    }
}

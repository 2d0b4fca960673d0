/*
 * Checks the road speed buffs by painting a private Heightmap under the player. The constructor
 * places the land at the player and sets it as his last ground heightmap. Paint fills its whole
 * paint mask with one colour, and Speed reads the speed modifier of a named status effect. Dispose
 * detaches and destroys the land, then steps the world so any buff still held can expire before
 * the next test.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Walking on a road: a speed buff for dirt and a larger one for paved road, held a moment after leaving it.
    [Collection("mod")]
    public class RoadsTests : IDisposable
    {
        private readonly GameObject _land = new GameObject("Land");
        private readonly Heightmap _map;

        public RoadsTests()
        {
            Started.Ensure();
            _land.transform.position = Player.m_localPlayer.transform.position;
            _map = _land.AddComponent<Heightmap>();
            Player.m_localPlayer.m_lastGroundHeightmap = _map;
        }

        public void Dispose()
        {
            Player.m_localPlayer.m_lastGroundHeightmap = null;
            UnityEngine.Object.Destroy(_land);
            // 80 steps outlast the 75 the test itself needs for the dirt buff to end.
            Host.World.Step(80);
        }

        private void Paint(Color color)
        {
            // The mask is private and read by reference, so filling it changes the surface the
            // player stands on.
            var mask = Traverse.Create(_map).Field("m_paintMask").GetValue<Color[]>();
            for (int i = 0; i < mask.Length; i++) mask[i] = color;
        }

        private static float? Speed(string effect) =>
            (Player.m_localPlayer.GetSEMan().GetStatusEffect(effect.GetStableHashCode()) as SE_Stats)?.m_speedModifier;

        private static float Percent(string key) =>
            (float)TestWorld.Entry("Roads", key).BoxedValue;

        [Fact]
        public void PavedAndDirtRoadsSpeedThePlayerUntilAMomentAfterLeaving()
        {
            Paint(Heightmap.m_paintMaskPaved);
            Host.World.Step(15);
            Assert.Equal(Percent("PavedSpeedPercent") / 100f, Speed("SE_QUAVETO_RoadPaved"));
            Paint(Heightmap.m_paintMaskDirt);
            Host.World.Step(15);
            // Moving from paved to dirt removes the paved buff at once.
            Assert.Null(Speed("SE_QUAVETO_RoadPaved"));
            Assert.Equal(Percent("DirtSpeedPercent") / 100f, Speed("SE_QUAVETO_RoadDirt"));
            Paint(new Color(0f, 1f, 0f, 1f));
            Host.World.Step(15);
            // Off the road, the dirt buff is still held after 15 steps, and it has ended after 60
            // more.
            Assert.NotNull(Speed("SE_QUAVETO_RoadDirt"));
            Host.World.Step(60);
            Assert.Null(Speed("SE_QUAVETO_RoadDirt"));
        }
    }
}

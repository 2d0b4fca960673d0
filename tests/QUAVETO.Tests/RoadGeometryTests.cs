using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // Road centre lines from the painted ground: narrow strips become lines, wide levelled areas do not.
    [Collection("mod")]
    public class RoadGeometryTests
    {
        private const int Side = 128;

        // A zone of painted ground with a rectangle of one type in it.
        private static byte[] Painted(int x0, int x1, int z0, int z1, byte type)
        {
            var types = new byte[Side * Side];
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    types[z * Side + x] = type;
            return types;
        }

        [Fact]
        public void ANarrowPavedStripBecomesOneLineAlongItsMiddle()
        {
            var roads = new RoadGeometry();
            roads.SetZone(0, 0, Side, Painted(10, 110, 50, 52, RoadGeometry.Paved));
            var line = Assert.Single(roads.Rebuild(8f, 10f, true));
            Assert.Equal(RoadGeometry.Paved, line.Type);
            var xs = line.Points.Where((_, i) => i % 2 == 0).ToList();
            var zs = line.Points.Where((_, i) => i % 2 == 1).ToList();
            Assert.InRange(xs.Min(), 9f, 16f);
            Assert.InRange(xs.Max(), 105f, 112f);
            Assert.All(zs, z => Assert.InRange(z, 50f, 53f));
        }

        [Fact]
        public void AWideLevelledAreaAndAShortStubMakeNoRoad()
        {
            var roads = new RoadGeometry();
            roads.SetZone(0, 0, Side, Painted(10, 110, 20, 50, RoadGeometry.Dirt));
            Assert.Empty(roads.Rebuild(8f, 10f, true));
            roads.SetZone(0, 0, Side, Painted(10, 16, 50, 52, RoadGeometry.Dirt));
            Assert.Empty(roads.Rebuild(8f, 10f, true));
            // The zone painted over again is a road.
            roads.SetZone(0, 0, Side, Painted(10, 110, 50, 52, RoadGeometry.Dirt));
            Assert.Equal(RoadGeometry.Dirt, Assert.Single(roads.Rebuild(8f, 10f, false)).Type);
        }
    }
}

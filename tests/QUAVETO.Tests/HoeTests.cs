using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // [Hoe] FreePavedRoad: the hoe's paved road costs nothing and needs no stonecutter, and gets its cost back when off.
    [Collection("mod")]
    public class HoeTests
    {
        public HoeTests() => Started.Ensure();

        [Fact]
        public void PavedRoadIsFreeWhileOnAndCostsStoneAtTheStonecutterWhenOff()
        {
            var table = ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            var piece = table.m_pieces.Single(p => p.name == "paved_road_v2").GetComponent<Piece>();
            var free = TestWorld.Setting<bool>("Hoe", "FreePavedRoad");
            var kept = free.Value;
            try
            {
                free.Value = true;
                Assert.Empty(piece.m_resources);
                Assert.Null(piece.m_craftingStation);
                free.Value = false;
                Assert.Equal("Stone", piece.m_resources.Single().m_resItem.name);
                Assert.Equal("piece_stonecutter", piece.m_craftingStation.name);
            }
            finally
            {
                free.Value = kept;
            }
        }
    }
}

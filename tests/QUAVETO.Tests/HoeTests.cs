using System;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Hoe] FreePavedRoad: the hoe's paved road costs nothing and needs no stonecutter, and gets its cost back when off.
    [Collection("mod")]
    public class HoeTests : IDisposable
    {
        private readonly GameObject _hoe;
        private readonly GameObject _road;

        public HoeTests()
        {
            Started.Ensure();
            _road = new GameObject("paved_road_v2");
            _road.AddComponent<Piece>();
            _hoe = new GameObject("Hoe");
            var table = ScriptableObject.CreateInstance<PieceTable>();
            table.m_pieces.Add(new GameObject("mud_road_v2"));
            table.m_pieces.Add(_road);
            _hoe.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            ObjectDB.instance.m_items.Add(_hoe);
        }

        public void Dispose()
        {
            ObjectDB.instance.m_items.Remove(_hoe);
            UnityEngine.Object.Destroy(_hoe);
            UnityEngine.Object.Destroy(_road);
        }

        [Fact]
        public void PavedRoadIsFreeWhileOnAndCostsStoneAtTheStonecutterWhenOff()
        {
            var piece = _road.GetComponent<Piece>();
            var stone = new Piece.Requirement { m_resItem = new GameObject("Stone").AddComponent<ItemDrop>(), m_amount = 2 };
            var cutter = new GameObject("piece_stonecutter").AddComponent<CraftingStation>();
            piece.m_resources = new[] { stone };
            piece.m_craftingStation = cutter;
            var free = TestWorld.Setting<bool>("Hoe", "FreePavedRoad");
            var kept = free.Value;
            try
            {
                free.Value = false;
                free.Value = true;
                Assert.Empty(piece.m_resources);
                Assert.Null(piece.m_craftingStation);
                free.Value = false;
                Assert.Equal(new[] { stone }, piece.m_resources);
                Assert.Equal(cutter, piece.m_craftingStation);
            }
            finally
            {
                free.Value = kept;
                UnityEngine.Object.Destroy(stone.m_resItem.gameObject);
                UnityEngine.Object.Destroy(cutter.gameObject);
            }
        }
    }
}

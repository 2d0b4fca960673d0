/*
 * Checks that road pieces placed by the local player are recorded as map cells in his custom data,
 * under a key for the current world. The constructor keeps the old value of that key and Dispose
 * puts it back or removes it, after destroying the pieces placed here. Cells reads the stored list
 * as semicolon-separated entries.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Roads]: the map cells where the player built road pieces, kept in his saved data for this world.
    [Collection("mod")]
    public class RoadMapTests : IDisposable
    {
        private readonly string _key;
        private readonly string _saved;
        private readonly GameObject _road;
        private readonly GameObject _wall;

        public RoadMapTests()
        {
            Started.Ensure();
            // The key includes the world name, so each world keeps its own list.
            _key = "QUAVETO_RoadCells_" + ZNet.instance.GetWorldName();
            Player.m_localPlayer.m_customData.TryGetValue(_key, out _saved);
            _road = ZNetScene.instance.GetPrefab("paved_road_v2");
            _wall = new GameObject("stone_wall_1x1");
            _wall.AddComponent<Piece>();
        }

        public void Dispose()
        {
            foreach (var piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                if (piece.name.StartsWith("paved_road_v2") || piece.name.StartsWith("stone_wall_1x1")) UnityEngine.Object.Destroy(piece.gameObject);
            if (_saved == null) Player.m_localPlayer.m_customData.Remove(_key);
            else Player.m_localPlayer.m_customData[_key] = _saved;
        }

        private string[] Cells() =>
            Player.m_localPlayer.m_customData.TryGetValue(_key, out var cells) ? cells.Split(';') : new string[0];

        [Fact]
        public void RoadPiecesTheLocalPlayerPlacesMarkTheirSixteenMetreCells()
        {
            var player = Player.m_localPlayer;
            int before = Cells().Length;
            player.PlacePiece(_wall.GetComponent<Piece>(), new Vector3(-8000f, 0f, -8000f), Quaternion.identity, true, true);
            // A wall is not a road piece, so no cell is added.
            Assert.Equal(before, Cells().Length);
            player.PlacePiece(_road.GetComponent<Piece>(), new Vector3(-7990f, 0f, 8010f), Quaternion.identity, true, true);
            // Both positions fall in one 16 m cell: -7990/16 and -7985/16 both round down to -500,
            // and 8010/16 and 8005/16 both round down to 500. So only one cell is added, and it is
            // "-500,500". A negative coordinate rounds down, not toward zero.
            player.PlacePiece(_road.GetComponent<Piece>(), new Vector3(-7985f, 0f, 8005f), Quaternion.identity, true, true);
            Assert.Equal(before + 1, Cells().Length);
            Assert.Contains("-500,500", Cells());
        }
    }
}

// Stands in for Jotunn.Entities.CustomPiece: a buildable piece of a mod, the table it goes in and its cost.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        private readonly PieceConfig _config;

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            _config = pieceConfig ?? new PieceConfig();
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            PieceTable = _config.PieceTable;
            if (Piece == null) return;
            if (!string.IsNullOrEmpty(_config.Name)) Piece.m_name = _config.Name;
            if (!string.IsNullOrEmpty(_config.Description)) Piece.m_description = _config.Description;
            if (_config.Icon != null) Piece.m_icon = _config.Icon;
            if (!string.IsNullOrEmpty(_config.Category)) Piece.m_category = PieceManager.Instance.GetPieceCategory(_config.Category);
        }

        internal GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal string PieceTable { get; }

        // Station and ingredients are found once the game's prefabs exist; with none named the piece keeps its own.
        internal void Resolve()
        {
            if (Piece == null) return;
            if (!string.IsNullOrEmpty(_config.CraftingStation))
                Piece.m_craftingStation = Lookup.Station(_config.CraftingStation, PiecePrefab.name);
            var requirements = _config.Requirements;
            if (requirements.Length > 0) Piece.m_resources = Lookup.Requirements(requirements, PiecePrefab.name);
        }
    }
}

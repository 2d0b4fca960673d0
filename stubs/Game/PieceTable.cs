// Stands in for the game's PieceTable: a building tool's list of piece prefabs, with the available ones and the selected one.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private readonly List<Piece> m_availablePieces = new List<Piece>();
    private int m_selectedPiece;

    public void UpdateAvailable(Player player, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled) m_availablePieces.Add(piece);
        }
    }

    public Piece GetSelectedPiece() => m_selectedPiece >= 0 && m_selectedPiece < m_availablePieces.Count ? m_availablePieces[m_selectedPiece] : null;
}

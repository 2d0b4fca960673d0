// Stands in for Jotunn.Managers.PieceManager: keeps a mod's pieces and piece tables and puts the pieces into their tables and the game's ZNetScene.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        private readonly Dictionary<string, CustomPieceTable> _tables = new Dictionary<string, CustomPieceTable>(StringComparer.Ordinal);
        private readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>(StringComparer.Ordinal);

        public static PieceManager Instance { get; } = new PieceManager();

        // False when the piece has no Piece or another prefab of its name is kept already.
        public bool AddPiece(CustomPiece customPiece)
        {
            var prefab = customPiece?.PiecePrefab;
            if (prefab == null || customPiece.Piece == null) return false;
            var known = _pieces.Find(piece => piece.PiecePrefab.name == prefab.name);
            if (known != null && known.PiecePrefab != prefab) return false;
            _pieces.Remove(known);
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(prefab);
            if (HostEvents.Started) ApplyPiece(customPiece);
            return true;
        }

        public bool AddPieceTable(CustomPieceTable customPieceTable)
        {
            var table = customPieceTable?.PieceTable;
            if (table == null || _tables.ContainsKey(table.name)) return false;
            _tables[table.name] = customPieceTable;
            return true;
        }

        // A category of the game by its name; any other name gets a number of its own after the game's.
        internal Piece.PieceCategory GetPieceCategory(string name)
        {
            if (Enum.TryParse(name, true, out Piece.PieceCategory category) && Enum.IsDefined(typeof(Piece.PieceCategory), category)) return category;
            if (_categories.TryGetValue(name, out category)) return category;
            var last = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Max();
            category = (Piece.PieceCategory)(last + 1 + _categories.Count);
            _categories[name] = category;
            return category;
        }

        internal void Apply()
        {
            foreach (var piece in _pieces) ApplyPiece(piece);
        }

        private void ApplyPiece(CustomPiece piece)
        {
            piece.Resolve();
            Lookup.AddToScene(piece.PiecePrefab);
            if (string.IsNullOrEmpty(piece.PieceTable)) return;
            var table = FindTable(piece.PieceTable);
            if (table == null)
            {
                Lookup.Log.LogWarning(piece.PiecePrefab.name + ": no piece table " + piece.PieceTable + ".");
                return;
            }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }

        // A table of the mod, or the table of a tool in ObjectDB, by the table's name or the tool's.
        private PieceTable FindTable(string name)
        {
            if (_tables.TryGetValue(name, out var custom)) return custom.PieceTable;
            var db = ObjectDB.instance;
            if (db == null) return null;
            foreach (var prefab in db.m_items)
            {
                var table = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table != null && (table.name == name || prefab.name == name)) return table;
            }
            return null;
        }
    }
}

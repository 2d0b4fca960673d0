// Stands in for Jotunn.Entities.CustomPieceTable: a piece table of a mod, for a building tool of its own.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPieceTable
    {
        public CustomPieceTable(string name, PieceTableConfig config)
        {
            Config = config ?? new PieceTableConfig();
            PieceTable = ScriptableObject.CreateInstance<PieceTable>();
            PieceTable.name = name;
        }

        public PieceTable PieceTable { get; }
        internal PieceTableConfig Config { get; }
    }
}

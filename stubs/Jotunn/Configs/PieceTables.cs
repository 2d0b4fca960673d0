// Stands in for Jotunn.Configs.PieceTables: the game's piece table names of its building tools.
namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
        public const string Cultivator = "_CultivatorPieceTable";
    }
}

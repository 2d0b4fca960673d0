// Stands in for Jotunn.Configs.PieceTableConfig: how a custom piece table behaves.
namespace Jotunn.Configs
{
    public class PieceTableConfig
    {
        public bool CanRemovePieces { get; set; } = true;
    }
}

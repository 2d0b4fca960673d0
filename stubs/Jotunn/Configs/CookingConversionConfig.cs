// Stands in for Jotunn.Configs.CookingConversionConfig: an item a cooking station turns into another.
namespace Jotunn.Configs
{
    public class CookingConversionConfig
    {
        public string Station { get; set; }
        public string FromItem { get; set; }
        public string ToItem { get; set; }
        public float CookTime { get; set; } = 10f;
    }
}

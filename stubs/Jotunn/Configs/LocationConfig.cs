// Stands in for Jotunn.Configs.LocationConfig: where and how often the world places a custom location.
namespace Jotunn.Configs
{
    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public int Quantity { get; set; }
        public bool Priotized { get; set; }
        public float ExteriorRadius { get; set; }
        public bool ClearArea { get; set; }
        public bool RandomRotation { get; set; } = true;
        public bool SlopeRotation { get; set; }
        public float MinAltitude { get; set; }
        public string Group { get; set; } = "";
    }
}

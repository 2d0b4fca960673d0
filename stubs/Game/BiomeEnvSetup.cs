// Stands in for the game's BiomeEnvSetup: the weather list of one biome.
using System.Collections.Generic;

public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

// Stands in for the game's BiomeSector: the biome that a weather list is asked for.
public class BiomeSector
{
    public Heightmap.Biome Biome;
}

// Stands in for the game's WorldGenerator: the biome and ground height at a point, here those of the loaded heightmaps.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    internal WorldGenerator()
    {
        instance = this;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.FindBiome(point);

    public float GetHeight(float wx, float wy) => Heightmap.GetHeight(new Vector3(wx, 0f, wy), out float height) ? height : 0f;
}

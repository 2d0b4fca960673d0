// Stands in for the game's Heightmap: a square of terrain with its biome, base heights and paint, found by the point it covers; its
// ground is a collider on the terrain layer, as the game's terrain is.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour, IGround
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskPaved = new Color(0f, 0f, 1f, 1f);

    public int m_width = 64;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;
    public GameObject m_terrainCompilerPrefab;

    private HeightmapBuilder.HMBuildData m_buildData;
    private Color[] m_paintMask;
    private float[] m_vegetationMask;

    public bool IsDistantLod { get; set; }

    private void Awake()
    {
        Allocate();
        s_heightmaps.Add(this);
        gameObject.layer = LayerMask.NameToLayer("terrain");
        if (GetComponent<MeshCollider>() == null) gameObject.AddComponent<MeshCollider>();
    }

    // One value per vertex, (width + 1) squared, sized again when the width changed.
    private void Allocate()
    {
        int samples = (m_width + 1) * (m_width + 1);
        if (m_paintMask != null && m_paintMask.Length == samples) return;
        m_buildData = new HeightmapBuilder.HMBuildData { m_baseHeights = new List<float>(new float[samples]) };
        m_paintMask = new Color[samples];
        m_vegetationMask = new float[samples];
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    private bool Covers(Vector3 point, float radius)
    {
        float half = m_width * m_scale / 2f + radius;
        Vector3 center = transform.position;
        return point.x >= center.x - half && point.x <= center.x + half && point.z >= center.z - half && point.z <= center.z + half;
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(map => map.Covers(point, 0f));

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map.Covers(point, radius)) heightmaps.Add(map);
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap map = FindHeightmap(point);
        return map != null ? map.m_biome : Biome.None;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap map = FindHeightmap(worldPos);
        height = 0f;
        if (map == null) return false;
        map.WorldToVertex(worldPos, out int x, out int y);
        height = map.transform.position.y + map.GetHeight(x, y);
        return true;
    }

    // The ground's box, from its lowest height to its highest.
    Bounds IGround.Bounds
    {
        get
        {
            float low = float.MaxValue, high = float.MinValue;
            for (int y = 0; y <= m_width; y++)
                for (int x = 0; x <= m_width; x++)
                {
                    float h = GetHeight(x, y);
                    low = Mathf.Min(low, h);
                    high = Mathf.Max(high, h);
                }
            Vector3 center = transform.position;
            float side = m_width * m_scale;
            return new Bounds(new Vector3(center.x, center.y + (low + high) / 2f, center.z), new Vector3(side, high - low, side));
        }
    }

    bool IGround.HeightUnder(Vector3 point, out float height)
    {
        height = 0f;
        if (!Covers(point, 0f)) return false;
        WorldToVertex(point, out int x, out int y);
        height = transform.position.y + GetHeight(x, y);
        return true;
    }

    /// <summary>
    /// Gives m_biome for the whole square and ignores its arguments; the game blends the biomes at
    /// the square's corners and, with waterAlwaysOcean, gives Ocean where the ground lies below
    /// oceanLevel.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel, bool waterAlwaysOcean) => m_biome;

    private int Index(int x, int y)
    {
        Allocate();
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        return y * (m_width + 1) + x;
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    public Vector3 VertexMaskToWorld(int x, int y)
    {
        Vector3 origin = transform.position;
        return new Vector3(origin.x + (x - m_width / 2) * m_scale, origin.y, origin.z + (y - m_width / 2) * m_scale);
    }

    // A height or paint that this heightmap's terrain compiler changed counts over the base one.
    public float GetHeight(int x, int y)
    {
        int index = Index(x, y);
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(this);
        float delta = compiler != null && compiler.m_modifiedHeight[index] ? compiler.m_levelDelta[index] + compiler.m_smoothDelta[index] : 0f;
        return m_buildData.m_baseHeights[index] + delta;
    }

    public Color GetPaintMask(int x, int y)
    {
        int index = Index(x, y);
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(this);
        return compiler != null && compiler.m_modifiedPaint[index] ? compiler.m_paintMask[index] : m_paintMask[index];
    }

    public Color GetPaintMask(Vector3 worldPos)
    {
        WorldToVertex(worldPos, out int x, out int y);
        return GetPaintMask(x, y);
    }

    public bool IsCultivated(Vector3 worldPos) => GetPaintMask(worldPos).g > 0.5f;

    public float GetVegetationMask(Vector3 worldPos)
    {
        WorldToVertex(worldPos, out int x, out int y);
        return m_vegetationMask[Index(x, y)];
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(this);
        if (compiler != null || m_terrainCompilerPrefab == null) return compiler;
        return Instantiate(m_terrainCompilerPrefab, transform.position, Quaternion.identity).GetComponent<TerrainComp>();
    }

    /// <summary>
    /// Empty here; in the game a poke queues a rebuild of the terrain mesh and its collider.
    /// </summary>
    public void Poke(int frames, bool delayed)
    {
    }
}

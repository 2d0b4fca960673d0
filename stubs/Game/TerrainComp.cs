// Stands in for the game's TerrainComp: the terrain compiler of one heightmap, keeping the height and paint changes made to it.
using System.Collections.Generic;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    private ZNetView m_nview;
    private Heightmap m_hmap;
    private bool m_initialized;
    private int m_width;
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    internal bool[] m_modifiedHeight;
    internal float[] m_levelDelta;
    internal float[] m_smoothDelta;
    internal bool[] m_modifiedPaint;
    internal Color[] m_paintMask;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return;
        m_width = m_hmap.m_width;
        int samples = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[samples];
        m_levelDelta = new float[samples];
        m_smoothDelta = new float[samples];
        m_modifiedPaint = new bool[samples];
        m_paintMask = new Color[samples];
        m_initialized = true;
    }

    private void OnDestroy() => s_instances.Remove(this);

    internal static TerrainComp FindTerrainCompiler(Heightmap hmap) => s_instances.Find(compiler => compiler.m_initialized && compiler.m_hmap == hmap && compiler.m_width == hmap.m_width);

    private void InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
    }

    private void SmoothTerrain(Vector3 worldPos, float radius, float power)
    {
    }

    private void Save(bool force)
    {
    }
}

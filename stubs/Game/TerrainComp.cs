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

    // A terrain tool's operation at this spot.
    internal void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (!m_initialized) return;
        InternalDoOperation(pos, modifier);
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.m_smoothRadius;
    }

    private void InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (modifier.m_smooth) SmoothTerrain(pos, modifier.m_smoothRadius, modifier.m_smoothPower);
    }

    // Each spot within the radius moves toward the height of worldPos, wholly at the middle and less toward the edge by the
    // power; the change kept at one spot stays within 1 m.
    private void SmoothTerrain(Vector3 worldPos, float radius, float power)
    {
        m_hmap.WorldToVertex(worldPos, out int vx, out int vy);
        float target = worldPos.y - transform.position.y;
        float reach = radius / m_hmap.m_scale;
        int range = Mathf.CeilToInt(reach);
        for (int y = vy - range; y <= vy + range; y++)
            for (int x = vx - range; x <= vx + range; x++)
            {
                float dist = Vector2.Distance(new Vector2(vx, vy), new Vector2(x, y));
                if (x < 0 || y < 0 || x > m_width || y > m_width || dist > reach) continue;
                int index = y * (m_width + 1) + x;
                float height = m_hmap.GetHeight(x, y);
                float change = Mathf.Lerp(height, target, 1f - Mathf.Pow(dist / reach, power)) - height;
                m_smoothDelta[index] = Mathf.Clamp(m_smoothDelta[index] + change, -1f, 1f);
                m_modifiedHeight[index] = true;
            }
    }

    private void Save(bool force)
    {
    }
}

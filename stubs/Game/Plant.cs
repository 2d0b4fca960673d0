// Stands in for the game's Plant: a sapling or crop with its grow time, planted time kept in its ZDO, and status.
using System;
using UnityEngine;

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold }

    public float m_growTime = 10f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    private ZNetView m_nview;
    private Status m_status;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null && ZNet.instance != null && m_nview.GetZDO().GetLong("plantTime", 0L) == 0L)
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
    }

    /// <summary>
    /// Nothing sets m_status here, so this always gives Healthy; the game's Plant rechecks its
    /// growing conditions and grows into a grown prefab.
    /// </summary>
    public Status GetStatus() => m_status;

    private float GetGrowTime() => m_growTime;

    private double TimeSincePlanted()
    {
        long planted = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong("plantTime", 0L) : 0L;
        return planted == 0L || ZNet.instance == null ? 0.0 : (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
    }

    public string GetHoverText() => name;
}

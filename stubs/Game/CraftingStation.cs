// Stands in for the game's CraftingStation: a workbench, forge or the like, with its name and level.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    private static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_upgrader;
    public EffectList m_craftItemDoneEffects = new EffectList();
    private float m_updateExtensionTimer;
    private Collider m_effectAreaCollider;
    private int m_level = 1;
    public ZNetView m_nview;

    protected virtual void Start()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        m_allStations.Add(this);
    }

    protected virtual void OnDestroy() => m_allStations.Remove(this);

    /// <summary>
    /// Ignores checkExtensions and gives m_level alone; the game adds a level per nearby extension.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;

    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Exists(station => station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild);

    /// <summary>
    /// Always true here; the game refuses a station lacking a needed roof.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) => true;

    private void GetExtensions()
    {
    }
}

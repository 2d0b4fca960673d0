// Stands in for the game's Fermenter: a barrel whose content and start time are kept in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    private int GetContent() => m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetString("content", "") != "" ? 1 : 0;

    private double GetFermentationTime()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || ZNet.instance == null) return -1.0;
        long start = zdo.GetLong("startTime", 0L);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    /// <summary>
    /// Gives the object's name only; the game also shows the barrel's state and key hints.
    /// </summary>
    public string GetHoverText() => name;
}

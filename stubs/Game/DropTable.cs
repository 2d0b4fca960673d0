// Stands in for the game's DropTable (a list of items that may drop).
using System.Collections.Generic;
using UnityEngine;

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;

    public DropTable Clone()
    {
        DropTable copy = (DropTable)MemberwiseClone();
        copy.m_drops = new List<DropData>(m_drops);
        return copy;
    }

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>
    /// Gives every item once; the game rolls m_dropMin to m_dropMax weighted drops with random
    /// stacks.
    /// </summary>
    public List<GameObject> GetDropList()
    {
        List<GameObject> list = new List<GameObject>();
        foreach (DropData drop in m_drops)
            if (drop.m_item != null) list.Add(drop.m_item);
        return list;
    }
}

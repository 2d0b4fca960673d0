// Stands in for the game's ZDOMan: creates and keeps the ZDOs of this machine, by id and by zone sector.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static readonly long s_sessionID = new System.Random().Next(1, int.MaxValue);

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.SectorCount];
    private uint m_nextUid = 1u;

    internal ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        UpdateSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    internal void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector].Remove(zdo);
        zdo.m_sector = -1;
    }

    // Files a ZDO under the sector of its position.
    internal void UpdateSector(ZDO zdo)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
        int sector = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
        if (sector == zdo.m_sector) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector].Remove(zdo);
        zdo.m_sector = sector;
        if (sector >= 0) (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
    }

    /// <summary>
    /// All ZDOs are gathered in one call, and the call returns true. The game scans one sector per
    /// call and returns false until the sectors run out.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index = m_objectsBySector.Length;
        return true;
    }

    /// <summary>
    /// An empty body, so nothing is sent to the peer.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
    }
}

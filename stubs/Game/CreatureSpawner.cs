// Stands in for the game's CreatureSpawner (a fixed point that spawns one creature): it spawns its creature while it holds
// none, and keeps the spawned one's id and the world time it was spawned at in its ZDO.
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update() => UpdateSpawner();

    public void UpdateSpawner()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_creaturePrefab == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetConnectionType() == ZDOExtraData.ConnectionType.Spawned) return;
        GameObject creature = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        zdo.SetConnection(ZDOExtraData.ConnectionType.Spawned, creature.GetComponent<ZNetView>().GetZDO().m_uid);
        zdo.Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
    }
}

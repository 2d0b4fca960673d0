// Stands in for the game's MineRock: a rock made of hit areas, each with its health kept in its ZDO.
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    private Collider[] m_hitAreas = new Collider[0];
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>();
    }

    private int GetAreaIndex(Collider area) => System.Array.IndexOf(m_hitAreas, area);

    public void Damage(HitData hit)
    {
        if (m_nview == null || m_nview.GetZDO() == null || hit.m_toolTier < m_minToolTier) return;
        int index = hit.m_hitCollider != null ? GetAreaIndex(hit.m_hitCollider) : -1;
        if (index >= 0) RPC_Hit(0L, hit, index);
    }

    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        ZDO zdo = m_nview.GetZDO();
        // Here health only drops; the game's MineRock also spawns drops and removes areas whose
        // health runs out.
        zdo.Set("Health" + hitAreaIndex, zdo.GetFloat("Health" + hitAreaIndex, m_health) - hit.GetTotalDamage());
    }
}

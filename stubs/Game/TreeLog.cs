// Stands in for the game's TreeLog: a felled log whose health is kept in its ZDO.
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || hit.m_toolTier < m_minToolTier) return;
        zdo.Set(ZDOVars.s_health, zdo.GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage());
    }
}

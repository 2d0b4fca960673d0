// Stands in for the game's Destructible: a breakable object whose health is kept in its ZDO.
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || hit.m_toolTier < m_minToolTier) return;
        // Subtracts the raw total and ignores m_damages; the game applies those modifiers first.
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit.m_point, hit.m_dir);
    }

    private void Destroy(Vector3 hitPoint, Vector3 hitDir)
    {
        if (m_nview != null) m_nview.Destroy();
    }
}

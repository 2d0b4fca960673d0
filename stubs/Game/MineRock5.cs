// Stands in for the game's MineRock5: a deposit made of hit areas whose health is kept in its ZDO as a byte array.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each child collider is a hit area that starts at m_health. The areas' health values are stored
/// in the ZDO as a count followed by floats. Damage that meets the tool tier lowers an area's
/// health at once and hides the area when it reaches zero. When every area is gone, the net view is
/// destroyed; nothing drops.
/// </summary>
public class MineRock5 : MonoBehaviour, IDestructible
{
    private class HitArea
    {
        public Collider m_collider;
        public MeshFilter m_meshFilter;
        public float m_health;
    }

    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    private List<HitArea> m_hitAreas = new List<HitArea>();
    private ZNetView m_nview;
    private bool m_allDestroyed;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        foreach (Collider collider in GetComponentsInChildren<Collider>())
            m_hitAreas.Add(new HitArea { m_collider = collider, m_meshFilter = collider.GetComponent<MeshFilter>(), m_health = m_health });
        if (m_nview != null && m_nview.GetZDO() != null) CheckForUpdate();
    }

    private void CheckForUpdate()
    {
        LoadHealth();
        UpdateMesh();
    }

    private void LoadHealth()
    {
        byte[] data = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetByteArray(ZDOVars.s_health, null) : null;
        if (data == null) return;
        ZPackage pkg = new ZPackage(data);
        int count = pkg.ReadInt();
        for (int i = 0; i < count && i < m_hitAreas.Count; i++) m_hitAreas[i].m_health = pkg.ReadSingle();
    }

    private void SaveHealth()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_hitAreas.Count);
        foreach (HitArea area in m_hitAreas) pkg.Write(area.m_health);
        m_nview.GetZDO().Set(ZDOVars.s_health, pkg.GetArray());
    }

    private void UpdateMesh()
    {
        foreach (HitArea area in m_hitAreas)
            if (area.m_collider != null) area.m_collider.gameObject.SetActive(area.m_health > 0f);
    }

    private int GetAreaIndex(Collider area) => m_hitAreas.FindIndex(hitArea => hitArea.m_collider == area);

    public void Damage(HitData hit)
    {
        if (m_nview == null || m_nview.GetZDO() == null || hit.m_hitCollider == null) return;
        int index = GetAreaIndex(hit.m_hitCollider);
        if (index >= 0) RPC_Damage(0L, hit, index);
    }

    private void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (hit.m_toolTier >= m_minToolTier) DamageArea(hitAreaIndex, hit);
    }

    private bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count || m_hitAreas[hitAreaIndex].m_health <= 0f) return false;
        m_hitAreas[hitAreaIndex].m_health -= hit.GetTotalDamage();
        SaveHealth();
        UpdateMesh();
        m_allDestroyed = m_hitAreas.TrueForAll(area => area.m_health <= 0f);
        if (m_allDestroyed) m_nview.Destroy();
        return true;
    }
}

// Stands in for the game's WearNTear: a built piece's health, kept in its ZDO, with its wet state.
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public MaterialType m_materialType;
    public HitData.DamageModifiers m_damages;
    public EffectList m_switchEffect = new EffectList();
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    private ZNetView m_nview;
    private bool m_rainWet;
    private bool m_underWater;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsWet() => m_rainWet || IsUnderWater();

    private bool IsUnderWater() => m_underWater;

    public float GetHealthPercentage() => m_health <= 0f ? 1f : Mathf.Clamp01(GetHealth() / m_health);

    private float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    private void SetHealth(float health)
    {
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    /// <summary>
    /// An empty body, so rain and water never wear the piece down here.
    /// </summary>
    private void UpdateWear(float time)
    {
        bool wet = IsWet();
    }

    public bool CanBeRemoved() => true;

    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        SetHealth(m_health);
        return true;
    }

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit) => ApplyDamage(hit.GetTotalDamage(), hit);

    /// <summary>
    /// Health only drops here. The piece is never destroyed when it reaches zero, unlike the game's
    /// WearNTear.
    /// </summary>
    public bool ApplyDamage(float damage, HitData hitData)
    {
        if (damage <= 0f) return false;
        SetHealth(GetHealth() - damage);
        return true;
    }
}

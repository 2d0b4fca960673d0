// Stands in for the game's Aoe (an area that hits what stands in it).
using System.Collections.Generic;
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public bool m_hitOwner;
    public bool m_hitSame;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitParent = true;
    public bool m_hitProps = true;
    public bool m_ignorePVP;
    public bool m_useAttackSettings = true;
    public string m_statusEffect = "";
    public HitData.HitType m_hitTypeOverride;

    private bool m_setup;
    private bool m_done;
    private Character m_owner;
    private HitData m_hitData;
    private ItemDrop.ItemData m_item;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_item = item;
        m_setup = true;
    }

    // Once set up, its first update hits each character in its radius once; it goes after its time to live.
    private void Update()
    {
        if (!m_setup || m_done) return;
        m_done = true;
        var inRange = new List<Character>();
        Character.GetCharactersInRange(transform.position, m_radius, inRange);
        foreach (Character target in inRange)
        {
            if (target == null || target.IsDead() || !Hits(target)) continue;
            var hit = new HitData
            {
                m_point = target.GetCenterPoint(),
                m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode(),
                m_itemLevel = (short)(m_item != null ? m_item.m_quality : 0)
            };
            if (m_useAttackSettings && m_hitData != null) hit.m_damage = m_hitData.m_damage.Clone();
            if (m_hitTypeOverride != HitData.HitType.Undefined) hit.m_hitType = m_hitTypeOverride;
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        Destroy(gameObject, m_ttl);
    }

    // Whom it hits, against its owner: the owner, its own faction, a friend or an enemy. An area with no owner hits as an enemy's.
    private bool Hits(Character target)
    {
        if (target == m_owner) return m_hitOwner;
        if (m_owner == null || BaseAI.IsEnemy(m_owner, target)) return m_hitEnemy;
        if (target.GetFaction() == m_owner.GetFaction()) return m_hitSame;
        return m_hitFriendly;
    }
}

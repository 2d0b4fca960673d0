// Stands in for the game's Projectile (a flying shot that carries its hit).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public HitData.HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_raiseSkillAmount = 1f;
    public float m_adrenaline;
    public float m_attackForce;
    public float m_backstabBonus = 1f;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public float m_aoe;
    public bool m_aoeSkipWearNTear;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_noDamageFriendly;
    public bool m_doOwnerRaytest;
    public bool m_bounce;
    public bool m_hitMidFlight;
    public bool m_groundHitOnly;
    public bool m_staticHitOnly;
    public bool m_onlyStopOnTerrain;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public bool m_respawnItemOnHit;
    public bool m_spawnOnTtl;
    public bool m_onlySpawnedProjectilesDealDamage;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public GameObject m_visual;
    public EffectList m_hitEffects = new EffectList();
    public Action<Collider, Vector3, bool> m_onHit;

    public Character m_owner;
    public Vector3 m_vel;
    public HitData.DamageTypes m_damage;
    public HitData m_originalHitData;
    public ItemDrop.ItemData m_ammo;
    public int m_statusEffectHash;
    public bool m_didHit;

    /// <summary>
    /// Empty, and the stub has no Update, so the shot never moves by m_vel, never tests for hits
    /// and never expires after m_ttl, which the game's Projectile does each frame.
    /// </summary>
    public void Awake() { }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_ammo = ammo;
        if (hitData != null) m_damage = hitData.m_damage;
    }

    public bool IsValidTarget(IDestructible destr) => destr != null;

    public void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        // Only marks the hit and calls m_onHit; no damage is dealt, whereas the game's Projectile
        // damages what it hits.
        m_didHit = true;
        m_onHit?.Invoke(collider, hitPoint, water);
    }
}

// Stands in for the game's Turret: a ballista that keeps its ammo count and type in its ZDO, its target and its aim.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Turret : MonoBehaviour
{
    [Serializable]
    public class AmmoType
    {
        public ItemDrop m_ammo;
        public GameObject m_visual;
    }

    public GameObject m_turretBody;
    public GameObject m_turretNeck;
    public GameObject m_eye;
    public float m_turnRate = 45f;
    public float m_horizontalAngle = 85f;
    public float m_viewDistance = 10f;
    public float m_noTargetScanRate = 10f;
    public float m_lookAcceleration = 1.2f;
    public float m_lookDeacceleration = 0.05f;
    public float m_lookMinDegreesDelta = 0.005f;
    public float m_shootWhenAimDiff = 0.9f;
    public float m_predictionModifier = 1f;
    public int m_maxAmmo;
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    public bool m_targetTamedConfig;
    public bool m_targetEnemies = true;
    public ItemDrop m_defaultAmmo;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public EffectList m_addAmmoEffect = new EffectList();

    private ZNetView m_nview;
    private Character m_target;
    private ItemDrop.ItemData m_lastAmmo;
    private GameObject m_lastProjectile;
    private float m_scan;
    private float m_aimDiffToTarget = -1f;
    private float m_cooldown;
    private Quaternion m_lastRotation = Quaternion.identity;
    private Quaternion m_baseBodyRotation = Quaternion.identity;
    private Quaternion m_baseNeckRotation = Quaternion.identity;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_turretBody != null) m_baseBodyRotation = m_turretBody.transform.localRotation;
        if (m_turretNeck != null) m_baseNeckRotation = m_turretNeck.transform.localRotation;
    }

    public int GetAmmo() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_ammo, 0) : 0;

    public string GetAmmoType() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_ammoType, "") : "";

    public bool HasAmmo() => GetAmmo() > 0;

    public bool IsCoolingDown() => m_cooldown > 0f;

    public bool IsItemAllowed(string itemName) => m_allowedAmmo.Exists(ammo => ammo.m_ammo != null && ammo.m_ammo.name == itemName);

    private ItemDrop.ItemData GetAmmoItem()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetAmmoType()) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData : null;
    }

    private void UpdateVisualBolt()
    {
    }

    public void UpdateTarget(float dt)
    {
        Vector3 eye = m_eye != null ? m_eye.transform.position : transform.position;
        m_target = BaseAI.FindClosestCreature(transform, eye, 0f, m_viewDistance, m_horizontalAngle, false, false, true,
            m_targetPlayers, m_targetTamed, m_targetEnemies, null);
    }

    /// <summary>
    /// An empty body: the body and neck never turn here, unlike the game's turret, which turns
    /// toward its target.
    /// </summary>
    public void UpdateTurretRotation()
    {
    }

    /// <summary>
    /// Ammo is never used up and no cooldown starts here, and accuracy is read but not applied to
    /// the shot.
    /// </summary>
    private void ShootProjectile()
    {
        m_lastAmmo = GetAmmoItem();
        if (m_lastAmmo == null || m_eye == null) return;
        Attack attack = m_lastAmmo.m_shared.m_attack;
        Vector3 direction = m_eye.transform.forward;
        float accuracy = attack.m_projectileAccuracy;
        m_lastProjectile = attack.m_attackProjectile != null
            ? UnityEngine.Object.Instantiate(attack.m_attackProjectile, m_eye.transform.position, Quaternion.LookRotation(direction))
            : null;
    }
}

// Stands in for the game's Attack (a weapon's attack: its settings and the running swing).
using UnityEngine;

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_requiresReload;
    public float m_reloadTime;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public float m_attackStamina;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackAdrenaline;
    public float m_attackUseAdrenaline;
    public bool m_attackKillsSelf;
    public bool m_toggleFlying;
    public bool m_attach;
    public bool m_useCharacterFacing;
    public bool m_perBurstResourceUsage;
    public float m_damageMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_recoilPushback;
    public float m_raiseSkillAmount = 1f;
    public float m_attackRange;
    public float m_attackHeight;
    public float m_attackOffset;
    public float m_attackAngle;
    public float m_attackRayWidth;
    public string m_attackOriginJoint = "";
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public GameObject m_spawnOnTrigger;
    public GameObject m_attackProjectile;
    public float m_projectileVel;
    public float m_projectileVelMin;
    public float m_projectileAccuracy;
    public float m_projectileAccuracyMin;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_done = false;
        return weapon != null;
    }

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    public bool IsDone() => m_done;

    public void Stop() => m_done = true;

    public void Abort() => m_done = true;

    public bool CanStartChainAttack() => m_attackChainLevels > 1;

    public void OnAttackTrigger() { }

    public void FireProjectileBurst() { }

    public void ProjectileAttackTriggered() { }

    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;

    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character) =>
        prefab != null ? Object.Instantiate(prefab, hitPoint, Quaternion.identity) : null;

    public bool HaveAmmo() => m_ammoItem != null;

    public bool EquipAmmoItem() => m_ammoItem != null;
}

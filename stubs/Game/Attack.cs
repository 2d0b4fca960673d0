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

    // The stand-in's animation: its trigger comes at TriggerTime, and it ends at Duration unless it loops.
    private const float TriggerTime = 0.3f;
    private const float Duration = 0.6f;
    private float m_time;
    private bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// The game's Start takes the body, animation parts, previous attack and more, and checks and
    /// spends stamina, eitr and health; this one spends nothing and ignores attackDrawPercentage.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_done = false;
        m_time = 0f;
        m_triggered = false;
        if (weapon == null) return false;
        // A weapon that shoots ammo takes the ammo its character has equipped.
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = character.GetAmmoItem();
            if (!HaveAmmo()) return false;
        }
        return true;
    }

    // The animation runs: it sends its trigger through the character's animation events and ends by itself.
    public void Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= TriggerTime)
        {
            m_triggered = true;
            if (m_character.m_animEvent != null) m_character.m_animEvent.OnAttackTrigger();
            else m_character.OnAttackTrigger();
        }
        if (m_time >= Duration && !m_loopingAttack) Stop();
    }

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    public bool IsDone() => m_done;

    public void Stop() => m_done = true;

    public void Abort() => m_done = true;

    public bool CanStartChainAttack() => m_attackChainLevels > 1;

    public void OnAttackTrigger()
    {
        // Only projectile attacks act on the trigger here; in the game melee, area and the other
        // attack types also do their hits at this point.
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered();
    }

    public void ProjectileAttackTriggered() => FireProjectileBurst();

    // One projectile per m_projectiles, the ammo's if it has one, each carrying the hit of the weapon and the ammo (times the
    // attack's multiplier and the skill factor), sent along the character's look within the accuracy's spread.
    public void FireProjectileBurst()
    {
        ItemDrop.ItemData.SharedData ammo = m_ammoItem != null ? m_ammoItem.m_shared : null;
        GameObject prefab = ammo != null && ammo.m_attack.m_attackProjectile != null ? ammo.m_attack.m_attackProjectile : m_attackProjectile;
        if (prefab == null || m_character == null || m_weapon == null) return;
        // The ammo's speed and spread add to the weapon's.
        float speed = m_projectileVel + (ammo != null ? ammo.m_attack.m_projectileVel : 0f);
        float spread = m_projectileAccuracy + (ammo != null ? ammo.m_attack.m_projectileAccuracy : 0f);
        Skills.SkillType skill = m_weapon.m_shared.m_skillType;
        HitData.DamageTypes damage = m_weapon.GetDamage();
        if (m_ammoItem != null) damage.Add(m_ammoItem.GetDamage());
        damage.Modify(m_damageMultiplier * (m_character is Player player ? player.GetRandomSkillFactor(skill) : 1f));
        Quaternion aim = Quaternion.LookRotation(m_character.GetLookDir());
        for (int i = 0; i < m_projectiles; i++)
        {
            Vector3 dir = aim * Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * Vector3.forward;
            GameObject shot = Object.Instantiate(prefab, m_character.GetCenterPoint(), Quaternion.LookRotation(dir));
            HitData hit = new HitData
            {
                m_damage = damage,
                m_skill = skill,
                m_ranged = true,
                m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier,
                m_staggerMultiplier = m_staggerMultiplier
            };
            hit.SetAttacker(m_character);
            Projectile projectile = shot.GetComponent<Projectile>();
            if (projectile != null) projectile.Setup(m_character, dir * speed, -1f, hit, m_weapon, m_ammoItem);
            SpawnAbility spawner = shot.GetComponent<SpawnAbility>();
            if (spawner != null) spawner.Setup(m_character, dir * speed, -1f, hit, m_weapon, m_ammoItem);
            Aoe area = shot.GetComponent<Aoe>();
            if (area != null) area.Setup(m_character, dir * speed, -1f, hit, m_weapon, m_ammoItem);
        }
    }

    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;

    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character) =>
        prefab != null ? Object.Instantiate(prefab, hitPoint, Quaternion.identity) : null;

    public bool HaveAmmo() => m_ammoItem != null;

    public bool EquipAmmoItem() => m_ammoItem != null;
}

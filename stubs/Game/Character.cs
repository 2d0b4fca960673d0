// Stands in for the game's Character: a creature or player that keeps its health, level, faction and other plain state.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    /// <summary>
    /// The game has many more factions, such as those of its monsters.
    /// </summary>
    public enum Faction { Players, AnimalsVeg, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public bool m_aiSkipTarget;
    public bool m_tamed;
    public float m_health = 10f;
    public float m_staggerDamageFactor;

    public float m_speed = 4f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_swimSpeed = 2f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_acceleration = 1f;

    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public Vector3 m_moveDir;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public CharacterAnimEvent m_animEvent;
    public GameObject m_visual;
    public HitData m_lastHit;
    public Heightmap m_lastGroundHeightmap;

    private HitData.DamageModifiers m_damageModifiers;
    private int m_level = 1;
    private SEMan m_seman;
    private BaseAI m_baseAI;
    private float m_currentHealth;
    private float m_maxHealth;
    private bool m_dead;
    private Vector3 m_lookDir = Vector3.forward;
    private bool m_run;
    private bool m_staggering;
    private Vector3 m_pushForce;
    private float m_noiseRange;
    private bool m_onGround = true;
    private bool m_inWater;
    private float m_radius = 0.5f;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        if (m_zanim == null) m_zanim = GetComponent<ZSyncAnimation>();
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>();
        if (m_animEvent == null) m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        // A character sets up its max health as it starts, and starts whole.
        SetupMaxHealth();
        m_currentHealth = m_maxHealth;
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_staggering = false;
        m_pushForce = Vector3.zero;
        // Only status effects tick here; the game also moves the body and checks ground and water,
        // so here IsOnGround and InWater never change.
        m_seman.Update(fixedDeltaTime);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
            if (Vector3.Distance(character.transform.position, point) < radius) characters.Add(character);
    }

    // The plain world has no dungeon interiors.
    public static bool InInterior(Vector3 point) => false;

    public bool InInterior() => InInterior(transform.position);

    // Parts and state

    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public SEMan GetSEMan() => m_seman;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public BaseAI GetBaseAI() => m_baseAI;

    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed)
    {
        RPC_SetTamed(0L, tamed);
    }

    public void RPC_SetTamed(long sender, bool tamed)
    {
        m_tamed = tamed;
    }

    public int GetLevel() => m_level;
    public void SetLevel(int level) { m_level = level; }

    public virtual string GetHoverName() => m_name;

    public Vector3 GetCenterPoint() => transform.position;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position;
    public Vector3 GetHeadPoint() => GetEyePoint();
    public Vector3 GetTopPoint() => GetEyePoint();
    public float GetRadius() => m_radius;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { m_lookDir = dir; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }

    public bool IsOnGround() => m_onGround;
    public bool InWater() => m_inWater;
    public bool IsSwimming() => m_inWater && !m_onGround;
    public virtual bool IsAttached() => false;
    public virtual bool IsTeleporting() => false;
    public bool HaveRider()
    {
        Sadle saddle = GetComponentInChildren<Sadle>();
        return saddle != null && saddle.HaveValidUser();
    }

    public virtual bool InAttack() => false;
    public bool IsStaggering() => m_staggering;
    /// <summary>
    /// Only sets the flag, which CustomFixedUpdate clears on the next tick; the game plays a
    /// stagger animation.
    /// </summary>
    public void Stagger(Vector3 forceDirection) { m_staggering = true; }
    public bool IsKnockedBack() => m_pushForce != Vector3.zero;

    public void AddPushbackForce(Vector3 velocity)
    {
        m_pushForce += velocity;
    }

    public void AddNoise(float range)
    {
        m_noiseRange = Mathf.Max(m_noiseRange, range);
    }

    // Health

    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) { m_currentHealth = health; }
    public float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float health) { m_maxHealth = health; }
    public float GetHealthPercentage() => m_maxHealth > 0f ? m_currentHealth / m_maxHealth : 0f;
    public void UseHealth(float hp) { SetHealth(GetHealth() - hp); }

    public void SetupMaxHealth()
    {
        // In the game max health also grows with the creature's level; here it is m_health
        // whatever the level.
        SetMaxHealth(m_health);
    }

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored here.
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public virtual bool IsDead() => m_dead;

    public HitData.DamageModifiers GetDamageModifiers(object weakSpot = null) => m_damageModifiers;

    public virtual float GetBodyArmor() => 0f;

    public void Damage(HitData hit)
    {
        // The game sends the hit through an RPC to the owner; here it is applied at once, with no
        // blocking, armor or stagger.
        RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        Character attacker = hit.GetAttacker();
        // A player's hit marks that player among the creature's attackers.
        if (attacker is Player player && !IsPlayer() && m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_attackers + player.GetPlayerName(), true);
        m_lastHit = hit;
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        ApplyDamage(hit, true, true, mod);
        // The hit's status effect goes onto the target, with who gave it.
        if (hit.m_statusEffectHash != 0 && !IsDead())
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel)?.SetAttacker(attacker);
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        // The character counts as dead before its death runs, so the death runs once.
        if (GetHealth() <= 0f && !m_dead)
        {
            m_dead = true;
            OnDeath();
        }
    }

    // A dead creature's body goes from the world with its ZDO; a player stays.
    protected virtual void OnDeath()
    {
        // Unlike the game, no m_deathEffects or m_hitEffects play here.
        m_onDeath?.Invoke();
        if (!IsPlayer() && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
    }

    // What players and creatures share

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool urgent = false)
    {
    }

    public virtual void AddAdrenaline(float amount)
    {
    }

    public virtual float GetJogSpeedFactor() => 1f;
    public virtual float GetRunSpeedFactor() => 1f;
}

// Stands in for the game's SE_Stats (a status effect that carries stat modifiers).
using System.Collections.Generic;

public class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    public float m_healthPerTick;
    public float m_healthPerTickMinHealthPercentage;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_healthOverTimeTicks;
    public float m_healthOverTimeTickHP;
    public float m_healthOverTimeTimer;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public float m_addArmor;
    public float m_addMaxCarryWeight;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_staggerModifier;
    public float m_timedBlockBonus;
    public float m_speedModifier;

    // A heal over time is split into its ticks when the effect starts.
    public override void Setup(Character character)
    {
        base.Setup(character);
        float duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl;
        if (m_healthOverTime <= 0f || m_healthOverTimeInterval <= 0f || duration <= 0f) return;
        m_healthOverTimeTicks = duration / m_healthOverTimeInterval;
        m_healthOverTimeTickHP = m_healthOverTime / m_healthOverTimeTicks;
        m_healthOverTimeTimer = 0f;
    }

    // Each interval heals one tick, while ticks are left; the last lands as the effect runs out.
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTimeTicks <= 0f || m_character == null) return;
        m_healthOverTimeTimer += dt;
        while (m_healthOverTimeTicks >= 1f && (m_healthOverTimeTimer >= m_healthOverTimeInterval || IsDone()))
        {
            m_healthOverTimeTimer -= m_healthOverTimeInterval;
            m_healthOverTimeTicks -= 1f;
            m_character.Heal(m_healthOverTimeTickHP, true);
        }
    }

    /// <summary>
    /// This stub never changes a hit, unlike the game's SE_Stats, which scales attacks made with
    /// m_modifyAttackSkill.
    /// </summary>
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }

    // The levels the effect adds to its one or two skills.
    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (skill == Skills.SkillType.None) return;
        if (m_skillLevel == skill) level += m_skillLevelModifier;
        if (m_skillLevel2 == skill) level += m_skillLevelModifier2;
    }

    /// <summary>
    /// This has an empty body and ignores m_healthRegenMultiplier, so the multiplier stays as
    /// passed in.
    /// </summary>
    public void ModifyHealthRegen(ref float regenMultiplier) { }

    public void ModifyStaminaRegen(ref float staminaRegen) { }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
}

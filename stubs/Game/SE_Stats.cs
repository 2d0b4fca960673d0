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

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }

    public void ModifyHealthRegen(ref float regenMultiplier) { }

    public void ModifyStaminaRegen(ref float staminaRegen) { }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
}

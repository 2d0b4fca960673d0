// Stands in for the game's SEMan (the status effects a character carries).
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>
    /// Stamina never regenerates here, since UpdateStamina is empty, unlike the game's saddle,
    /// which refills it over time.
    /// </summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash(), true);
        }
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel, variant) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect copy = Object.Instantiate(statusEffect);
        copy.Setup(m_character);
        copy.SetLevel(itemLevel, skillLevel);
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have == null) return false;
        have.Stop();
        m_statusEffects.Remove(have);
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }

    /// <summary>
    /// These modifier methods have empty bodies, so the multiplier or usage passed in comes back
    /// unchanged. The game's SEMan runs each carried status effect over the value.
    /// </summary>
    public void ModifyHealthRegen(ref float regenMultiplier) { }

    public void ModifyStaminaRegen(ref float staminaMultiplier) { }

    public void ModifyEitrRegen(ref float eitrMultiplier) { }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }

    public void ModifyTimedBlockBonus(ref float timedBlockBonus) { }
}

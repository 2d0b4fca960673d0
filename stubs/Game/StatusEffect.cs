// Stands in for the game's StatusEffect (a named, timed effect on a character).
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public EffectList m_startEffects = new EffectList();
    public float m_ttl;
    public float m_time;
    public int m_nameHash;
    public Character m_character;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public void ResetTime() => m_time = 0f;

    public float GetRemaningTime() => m_ttl - m_time;

    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Setup(Character character) => m_character = character;

    public virtual void SetLevel(int itemLevel, float skillLevel) { }

    public virtual void SetAttacker(Character attacker) { }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    /// <summary>
    /// An empty body here. The game's StatusEffect stops the start effects it spawned.
    /// </summary>
    public virtual void Stop() { }

    public virtual string GetIconText() => "";

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }

    public virtual void ModifyArmorMods(ref float armor) { }

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
}

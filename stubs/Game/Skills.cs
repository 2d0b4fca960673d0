// Stands in for the game's Skills: a player's skill levels, kept per skill type.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride,
        All = 100
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;

        public Skill(SkillDef info)
        {
            m_info = info;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Player m_player;

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    protected virtual void Awake()
    {
        m_player = GetComponent<Player>();
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    private Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
        skill = new Skill(def);
        m_skillData[skillType] = skill;
        return skill;
    }

    /// <summary>
    /// The factor goes straight onto the level here, capped at 100. The game's Skills builds up
    /// progress instead and raises the level only when the next level's requirement is met.
    /// </summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        skill.m_level = Mathf.Min(100f, skill.m_level + factor);
    }

    // The learned level with what the player's status effects add to it.
    public float GetSkillLevel(SkillType skillType)
    {
        float level = m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;
        if (m_player == null) m_player = GetComponent<Player>();
        if (m_player != null) m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values) skill.m_level -= skill.m_level * factor;
    }
}

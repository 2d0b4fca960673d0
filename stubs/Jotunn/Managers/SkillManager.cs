// Stands in for Jotunn.Managers.SkillManager: gives a mod's skill a skill type of its own, from its identifier.
using System;
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public class SkillManager
    {
        private readonly Dictionary<Skills.SkillType, SkillConfig> _skills = new Dictionary<Skills.SkillType, SkillConfig>();

        public static SkillManager Instance { get; } = new SkillManager();

        // The same identifier gives the same skill type in every run.
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (string.IsNullOrEmpty(skillConfig?.Identifier)) throw new ArgumentException("A skill needs an identifier.", nameof(skillConfig));
            var type = (Skills.SkillType)skillConfig.Identifier.GetStableHashCode();
            if (Enum.IsDefined(typeof(Skills.SkillType), type))
                throw new ArgumentException("The skill " + skillConfig.Identifier + " takes the number of a skill of the game.", nameof(skillConfig));
            if (_skills.TryGetValue(type, out var known) && known.Identifier != skillConfig.Identifier)
                throw new ArgumentException("The skill " + skillConfig.Identifier + " takes the number of " + known.Identifier + ".", nameof(skillConfig));
            _skills[type] = skillConfig;
            return type;
        }
    }
}

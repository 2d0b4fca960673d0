using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The Explorer skill grows with the local player's travel on foot (more running than walking, nothing standing) and widens the map's reveal.
    [Collection("mod")]
    public class ExplorerTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();
        private readonly Vector3 _home;
        private readonly Skills _skills;

        public ExplorerTests()
        {
            Started.Ensure();
            _home = Player.m_localPlayer.transform.position;
            // The player's own skills, put back to where they stood.
            _skills = Player.m_localPlayer.GetSkills();
            var levels = _skills.GetSkillList().ToDictionary(skill => skill, skill => skill.m_level);
            _undo.Add(() => { foreach (var skill in _skills.GetSkillList()) skill.m_level = levels.TryGetValue(skill, out float level) ? level : 0f; });
            Set("RunXp", 1f);
            Set("WalkXp", 0.5f);
        }

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            Player.m_localPlayer.transform.position = _home;
            // The next sample starts from home again.
            Host.World.Step(60);
        }

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("Explorer", key, value));

        private static float Level => Player.m_localPlayer.GetSkills().GetSkillLevel(Explorer.Skill);

        // What the skill gained while the player went this many metres a second for 3 s.
        private static float Gained(float speed)
        {
            var player = Player.m_localPlayer;
            float before = Level;
            for (int frame = 0; frame < 155; frame++)
            {
                player.transform.position += new Vector3(speed * 0.02f, 0f, 0f);
                Host.World.Step();
            }
            return Level - before;
        }

        [Fact]
        public void RunningTrainsTheSkillFasterThanWalkingAndStandingNot()
        {
            Assert.NotEqual(Skills.SkillType.None, Explorer.Skill);
            Assert.Equal(0f, Gained(0f));
            // A sample a second: three whole ones, and one more that may count the pace before.
            Assert.InRange(Gained(2f), 1f, 1.6f);
            Assert.InRange(Gained(6f), 2.4f, 3.6f);
        }

        [Fact]
        public void TheSkillWidensTheMapsRevealOnFoot()
        {
            Set("FootPercent", 100f);
            // Half the skill: half of FootPercent more radius.
            _skills.RaiseSkill(Explorer.Skill, 50f - Level);
            Minimap.instance.Explore(Vector3.zero, 100f);
            Assert.Equal(150f, Minimap.instance.m_lastExplored.Value, 3);
        }
    }
}

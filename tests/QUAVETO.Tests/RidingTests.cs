/*
 * Checks the rider's skill on a Lox's run speed and the Riding XP a saddle gives. Each test gets a
 * fresh Lox with a saddle attached and a nonzero user, destroyed in Dispose. One test compares the
 * run speed factor at two skill values, and the other feeds the saddle's skill update in fixed
 * time slices.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Riding a saddled beast: the run grows with the rider's Riding skill, and the saddle gives Riding XP.
    [Collection("mod")]
    public class RidingTests : IDisposable
    {
        private readonly GameObject _beast;
        private readonly Sadle _saddle;

        public RidingTests()
        {
            Started.Ensure();
            _beast = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"));
            _saddle = new GameObject("Saddle").AddComponent<Sadle>();
            _saddle.transform.SetParent(_beast.transform);
            // A nonzero user id marks the saddle as ridden.
            _saddle.m_user = 1L;
        }

        public void Dispose() => UnityEngine.Object.Destroy(_beast);

        private static ConfigEntry<float> Setting(string key) => TestWorld.Setting<float>("Riding", key);

        [Fact]
        public void TheRidersSkillSpeedsTheBeastByRunSpeedPercentInPlaceOfTheGamesShare()
        {
            var beast = _beast.GetComponent<Humanoid>();
            _beast.GetComponent<MonsterAI>().m_riderSkill = 0.5f;
            var entry = Setting("RunSpeedPercent");
            float kept = entry.Value;
            entry.Value = 60f;
            try
            {
                // Rider skill 0.5 at 60 % adds 0.5 × 0.6 = 0.3, giving 1.3. Dividing by 1.125,
                // taken as the game's own share at this skill, gives the expected factor to 4
                // places.
                Assert.Equal(1.3f / 1.125f, beast.GetRunSpeedFactor(), 4);
                _beast.GetComponent<MonsterAI>().m_riderSkill = 0f;
                // With no skill there is no bonus, so the factor is exactly 1.
                Assert.Equal(1f, beast.GetRunSpeedFactor(), 4);
            }
            finally
            {
                entry.Value = kept;
            }
        }

        [Fact]
        public void EachSecondInTheSaddleGivesRidingXpByTheGait()
        {
            var skills = Player.m_localPlayer.GetSkills();
            float start = skills.GetSkillLevel(Skills.SkillType.Ride);
            var walk = Setting("WalkXp");
            float kept = walk.Value;
            walk.Value = 2f;
            try
            {
                _saddle.m_speed = Sadle.Speed.Walk;
                // 0.6 s is less than a second, so no XP is given yet.
                _saddle.UpdateRidingSkill(0.6f);
                Assert.Equal(start, skills.GetSkillLevel(Skills.SkillType.Ride));
                // The total reaches 1.2 s, so one second's walk XP of 2 is given, and the timer is
                // reset to 0 instead of keeping the extra 0.2 s.
                _saddle.UpdateRidingSkill(0.6f);
                Assert.Equal(start + 2f, skills.GetSkillLevel(Skills.SkillType.Ride), 4);
                Assert.Equal(0f, _saddle.m_raiseSkillTimer);
            }
            finally
            {
                walk.Value = kept;
                // Raising by the negative difference brings the skill back to its starting level.
                skills.RaiseSkill(Skills.SkillType.Ride, start - skills.GetSkillLevel(Skills.SkillType.Ride));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The character level's experience: kills, chopping and cooking, the night bonus, the boss-gated cap and death; its window's key.
    [Collection("mod")]
    public class LevelsTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();
        private readonly int _level;
        private readonly long _day;

        public LevelsTests()
        {
            Started.Ensure();
            _level = Levels.Level;
            _day = EnvMan.instance.m_dayLengthSec;
            Host.World.Run("g3a3level 1");
            // Daytime, with the night bonus on: the length of a day puts now at its middle.
            Set("NightXpPercent", 200);
            Set("XpBase", 1000);
            Set("XpStep", 250);
            while (ZNet.instance.GetTimeSeconds() < 10) Host.World.Step(50);
            EnvMan.instance.m_dayLengthSec = (long)(ZNet.instance.GetTimeSeconds() * 2);
        }

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            EnvMan.instance.m_dayLengthSec = _day;
            Host.World.Run("g3a3level " + _level);
        }

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("Levels", key, value));

        private static Dictionary<string, string> Data => Player.m_localPlayer.m_customData;

        private Humanoid Creature(string name)
        {
            var creature = TestWorld.Creature(name);
            _undo.Add(() => UnityEngine.Object.Destroy(creature.gameObject));
            return creature;
        }

        // A lethal hit on the creature, by this attacker if any.
        private static void Kill(Character creature, Character by = null)
        {
            var hit = new HitData { m_damage = { m_blunt = creature.GetHealth() + 1000f } };
            hit.SetAttacker(by);
            creature.Damage(hit);
        }

        [Fact]
        public void TheWindowKeyOpensTheLevelWindowAndEscapeClosesIt()
        {
            TestWorld.Press(TestWorld.Setting<KeyCode>("Levels", "WindowKey").Value);
            Assert.True(LevelWindow.IsOpen);
            TestWorld.Press(KeyCode.Escape);
            Assert.False(LevelWindow.IsOpen);
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void KillsPayOnlyThePlayersWhoHitTheCreature()
        {
            // Plain creatures: an affix rolled at the player's feet (an Explosive one's blast after its fuse) would reach the tests after.
            _undo.Add(TestWorld.Set("Affixes", "Enabled", false));
            var hit = Creature("Greydwarf");
            var missed = Creature("Greydwarf");
            Set("XpPerHealthStep", 10);
            Set("HealthStep", 1000);

            Kill(missed);
            Assert.Equal("0", Data["quaveto_xp"]);
            Kill(hit, Player.m_localPlayer);
            // 10 health is one started step of HealthStep 1000: XpPerHealthStep 10.
            Assert.Equal("10", Data["quaveto_xp"]);
        }

        [Fact]
        public void ChoppingAndCookingPayAndTheNightDoublesIt()
        {
            Set("ChopXpPerHit", 0.25f);
            Set("CookXpPerItem", 5f);
            var player = Player.m_localPlayer;
            player.RaiseSkill(Skills.SkillType.WoodCutting, 1f);
            Assert.Equal("0.25", Data["quaveto_xp"]);
            player.RaiseSkill(Skills.SkillType.Cooking, 2f);
            Assert.Equal("10.25", Data["quaveto_xp"]);

            // Now at the very start of a long day: night.
            EnvMan.instance.m_dayLengthSec = (long)(ZNet.instance.GetTimeSeconds() * 100) + 100000;
            player.RaiseSkill(Skills.SkillType.WoodCutting, 1f);
            Assert.Equal("10.75", Data["quaveto_xp"]);
        }

        [Fact]
        public void TheCapKeepsOneLevelsWorthUntilABossFalls()
        {
            Set("StartCap", 3);
            Set("CapPerBoss", 5);
            Host.World.Run("g3a3level 3");
            Host.World.Run("g3a3xp 100000");
            Assert.Equal("3", Data["quaveto_level"]);
            // Level 3 to 4 costs XpBase 1000 + XpStep 250 x 2.
            Assert.Equal("1500", Data["quaveto_xp"]);

            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            _undo.Add(() => ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr"));
            // The cap is looked at again every 2 s.
            Host.World.Step(120);
            Assert.Equal("4", Data["quaveto_level"]);
            Assert.Equal("0", Data["quaveto_xp"]);
        }

        [Fact]
        public void DeathLosesTheExperienceOfTheLevel()
        {
            var player = Player.m_localPlayer;
            Host.World.Run("g3a3xp 300");
            var revive = TestWorld.PlayerDies();
            Assert.True(player.IsDead());
            revive();
            Assert.Equal("0", Data["quaveto_xp"]);
            Assert.Equal("1", Data["quaveto_level"]);
        }
    }
}

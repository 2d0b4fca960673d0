/*
 * Makes greydwarfs under different presets and star levels. It checks the mod's star rolls, the
 * health that follows them, level drops, the attack damage factor and the day length. Preset
 * changes go through StarTiers.Preset and end at Easy, and the creatures made are destroyed with
 * the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Star levels and the creature hooks the start applies.
    [Collection("mod")]
    public class StarTests : IDisposable
    {
        // The creatures made at the player's feet, gone with the test.
        private readonly List<GameObject> _made = new List<GameObject>();

        public StarTests() => Started.Ensure();

        /// <summary>
        /// There are no undo actions, so only the creatures made through Greydwarf are destroyed.
        /// </summary>
        public void Dispose() => TestWorld.UndoAndDestroy(new List<Action>(), _made);

        private Humanoid Greydwarf()
        {
            var creature = TestWorld.Creature("Greydwarf");
            _made.Add(creature.gameObject);
            return creature;
        }

        [Fact]
        public void CreaturesRollThePresetsStarsOnceAndTheirHealthFollows()
        {
            StarTiers.Preset.Value = DifficultyPreset.Hard;
            try
            {
                var creature = Greydwarf();
                int level = creature.GetLevel();
                // Level is stars plus one, so the roll must fall inside the preset's star range
                // shifted up by one.
                Assert.InRange(level, StarTiers.PresetMinStars() + 1, StarTiers.PresetMaxStars() + 1);
                // A maximum above twice m_health shows that the stars raised the health.
                Assert.True(creature.GetMaxHealth() > creature.m_health * 2f);
                Host.World.Step(3);
                // Three more steps leave the level as it was rolled, and the player's level stays
                // at 1.
                Assert.Equal(level, creature.GetLevel());
                Assert.Equal(1, Player.m_localPlayer.GetLevel());
            }
            finally
            {
                // The preset ends at Easy, not at the value it had before the test.
                StarTiers.Preset.Value = DifficultyPreset.Easy;
            }
        }

        [Fact]
        public void VanillaPresetLeavesLevelsToTheGame()
        {
            StarTiers.Preset.Value = DifficultyPreset.Vanilla;
            try
            {
                Assert.Equal(1, Greydwarf().GetLevel());
            }
            finally
            {
                StarTiers.Preset.Value = DifficultyPreset.Easy;
            }
        }

        [Fact]
        public void StarsMultiplyLevelDropsButNotTrophies()
        {
            var creature = TestWorld.Creature("Greydwarf");
            // Level 6 is five stars; resin must come more than once while the trophy comes once.
            Plugin.SetRolledLevel(creature, 6);
            var resin = ObjectDB.instance.GetItemPrefab("Resin");
            var trophy = new GameObject("TrophyGreydwarf");
            trophy.AddComponent<ItemDrop>();
            var made = new List<GameObject> { creature.gameObject, trophy };
            try
            {
                // KillForDrops gets the made list, which the finally destroys.
                var drops = TestWorld.KillForDrops(creature, made, resin, trophy);
                Assert.True(drops.Count(n => n == "Resin") > 1);
                Assert.Equal(1, drops.Count(n => n == "TrophyGreydwarf"));
            }
            finally
            {
                foreach (var go in made) UnityEngine.Object.Destroy(go);
            }
        }

        [Fact]
        public void CreatureSwingsCarryTheirDamageFactor()
        {
            var creature = Greydwarf();
            Plugin.SetRolledLevel(creature, 6);
            var attack = new Attack();
            Assert.True(attack.Start(creature, new ItemDrop.ItemData(), 0f));
            // Level 6 puts the factor above 1, and Start carries it into m_damageMultiplier.
            Assert.True(Plugin.CreatureDamageFactor(creature) > 1f);
            Assert.Equal(Plugin.CreatureDamageFactor(creature), attack.m_damageMultiplier, 3);

            var swing = new Attack();
            swing.Start(Player.m_localPlayer, new ItemDrop.ItemData(), 0f);
            Assert.Equal(1f, swing.m_damageMultiplier);
        }

        [Fact]
        public void DayAndNightLengthsMakeTheGamesCycleAndTheClock()
        {
            Assert.Equal(3600L, Plugin.TotalSeconds);
            Assert.Equal(Plugin.TotalSeconds, EnvMan.instance.m_dayLengthSec);
            // 450 of 3600 seconds shows as 0.25 and 3150 as 0.75, not 0.125 and 0.875, so the
            // shown time is not a straight share of the cycle.
            Assert.Equal(0.25f, Plugin.GetTrueDisplayFraction(450.0), 3);
            Assert.Equal(0.75f, Plugin.GetTrueDisplayFraction(3150.0), 3);
        }
    }
}

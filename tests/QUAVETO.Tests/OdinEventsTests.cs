/*
 * Sets the storm and blessing settings through TestWorld.Set and keeps each returned undo for
 * Dispose. It places Meadows under the player and forces a thunderstorm until the blessing effect
 * shows. It then checks the experience grant, the saved custom data and, after a death and
 * respawn, the curse. The constructor runs g3a3level with 1 after keeping the environment and
 * level it found; Dispose removes both effects and puts all of these back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [OdinEvents]: a storm bolt on the player brings Odin's Blessing, a death his Curse on respawn; the experience reads them and the
    // save keeps them.
    [Collection("mod")]
    public class OdinEventsTests : IDisposable
    {
        /// <summary>
        /// Status effects are looked up by the stable hash of their names.
        /// </summary>
        private static readonly int Blessing = "SE_QUAVETO_OdinBlessing".GetStableHashCode();
        private static readonly int Curse = "SE_QUAVETO_OdinCurse".GetStableHashCode();
        private readonly List<Action> _undo = new List<Action>();
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly EnvSetup _env;
        private readonly int _level;

        public OdinEventsTests()
        {
            Started.Ensure();
            _env = EnvMan.instance.m_currentEnv;
            _level = Levels.Level;
            Host.World.Run("g3a3level 1");
        }

        public void Dispose()
        {
            var seman = Player.m_localPlayer.GetSEMan();
            seman.RemoveStatusEffect(Blessing, true);
            seman.RemoveStatusEffect(Curse, true);
            EnvMan.instance.m_currentEnv = _env;
            Host.World.Run("g3a3level " + _level);
            TestWorld.UndoAndDestroy(_undo, _made);
        }

        private void Set(string section, string key, object value) => _undo.Add(TestWorld.Set(section, key, value));

        /// <summary>
        /// Grants experience through the g3a3xp command and returns the player's stored quaveto_xp
        /// as text.
        /// </summary>
        private static string Xp(int amount)
        {
            Host.World.Run("g3a3xp " + amount);
            return Player.m_localPlayer.m_customData["quaveto_xp"];
        }

        [Fact]
        public void AStormBoltBlessesAndADeathCursesTheExperienceAndTheSave()
        {
            var player = Player.m_localPlayer;
            var seman = player.GetSEMan();
            Set("Biomes.Meadows", "Lightning", 600f);
            // Both distances at 0 and damage at 0, so the bolt lands on the player and does not
            // hurt him.
            Set("Weather.Thunderstorm", "MinDistance", 0f);
            Set("Weather.Thunderstorm", "MaxDistance", 0f);
            Set("Weather.Thunderstorm", "Damage", 0f);
            Set("OdinEvents", "StrikeBlessingChance", 100f);
            Set("OdinEvents", "BlessingXpPercent", 25f);
            Set("OdinEvents", "CurseXpPercent", 50f);
            // Meadows under the player in a thunderstorm: a bolt strikes where he stands.
            var land = new GameObject("Land");
            _made.Add(land);
            land.transform.position = player.transform.position;
            land.AddComponent<Heightmap>().m_biome = Heightmap.Biome.Meadows;
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "ThunderStorm" };
            // The loop allows up to 300 frames for a bolt and stops as soon as the blessing is on.
            for (int i = 0; i < 300 && !seman.HaveStatusEffect(Blessing); i++) Host.World.Step();
            EnvMan.instance.m_currentEnv = _env;
            Assert.True(seman.HaveStatusEffect(Blessing));
            // BlessingXpPercent 25 on a grant of 100 gives 125.
            Assert.Equal("125", Xp(100));
            Game.instance.SavePlayerProfile(false);
            // The save writes the blessing into quaveto_odin, which must begin with 1 and a
            // semicolon.
            Assert.StartsWith("1;", player.m_customData["quaveto_odin"]);

            // The death takes the level's experience; the respawn brings the Curse.
            var revive = TestWorld.PlayerDies();
            revive();
            player.OnSpawned();
            Assert.False(seman.HaveStatusEffect(Blessing));
            Assert.True(seman.HaveStatusEffect(Curse));
            // CurseXpPercent 50 on a grant of 100 leaves 50, and nothing of the earlier 125 is
            // counted.
            Assert.Equal("50", Xp(100));
        }
    }
}

using System;
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

namespace QUAVETO.Tests
{
    // The chronicle writes what the character did in the session, from its spawn, into a file of its own.
    [Collection("mod")]
    public class ChronicleTests : IDisposable
    {
        private static readonly string Folder = Path.Combine(Paths.ConfigPath, "QUAVETO-Chronicle", "Quaveto Tester");

        private readonly PlayerProfile _profile;

        public ChronicleTests()
        {
            Started.Ensure();
            _profile = Game.instance.m_playerProfile;
        }

        public void Dispose()
        {
            // The game leaves: the last report is written; then the host's character comes back.
            Game.instance.Logout();
            Game.instance.m_playerProfile = _profile;
            Player.m_localPlayer.OnSpawned();
        }

        private static string Report() => File.ReadAllText(Directory.GetFiles(Folder, "*.json").Single());

        [Fact]
        public void TheSessionFileCountsWhatTheProfileGainedSinceTheSpawn()
        {
            var profile = new PlayerProfile("Quaveto Tester", 2L);
            var stats = profile.m_playerStats[0];
            stats.m_stats[PlayerStatType.Builds] = 5f;
            // A level of the profile: written as it stands, never as a change.
            stats.m_stats[(PlayerStatType)128] = 3f;
            stats.m_enemyStats[0]["$enemy_greydwarf"] = 3f;
            // The host's character leaves and this one comes in.
            Game.instance.Logout();
            Game.instance.m_playerProfile = profile;
            Player.m_localPlayer.OnSpawned();
            Assert.Contains("\"final\":false", Report());

            Game.instance.IncrementPlayerStat(PlayerStatType.Builds, 2f);
            stats.m_enemyStats[0]["$enemy_greydwarf"] = 7f;
            Game.instance.SavePlayerProfile(false);
            string report = Report();
            Assert.Contains("\"stats\":{\"Builds\":2},\"levels\":{\"128\":3", report);
            Assert.Contains("\"$enemy_greydwarf\":4", report);
        }
    }
}

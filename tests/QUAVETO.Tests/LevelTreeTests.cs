using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace QUAVETO.Tests
{
    // The settings of the level tree: ranks and what a rank gives, by node.
    [Collection("mod")]
    public class LevelTreeTests : IDisposable
    {
        private readonly Dictionary<string, string> _data;
        private readonly List<(ConfigEntryBase Entry, object Value)> _kept = new List<(ConfigEntryBase, object)>();

        public LevelTreeTests()
        {
            Started.Ensure();
            _data = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
        }

        public void Dispose()
        {
            foreach (var (entry, value) in _kept) entry.BoxedValue = value;
            var data = Player.m_localPlayer.m_customData;
            data.Clear();
            foreach (var pair in _data) data[pair.Key] = pair.Value;
            Reload();
        }

        private static void Reload() => Traverse.Create(typeof(Levels)).Field("_for").SetValue(null);

        private void Set(string key, object value)
        {
            var config = Plugin.Instance.Config;
            var entry = config[config.Keys.First(d => d.Section.EndsWith("| Levels.Tree") && d.Key == key)];
            _kept.Add((entry, entry.BoxedValue));
            entry.BoxedValue = value;
        }

        [Fact]
        public void ANodesRanksAndPerRankComeFromItsSettings()
        {
            var player = Player.m_localPlayer;
            player.m_customData[Levels.KeyLevel] = "200";
            player.m_customData[Levels.KeyTree] = "";
            Reload();
            float carry = player.GetMaxCarryWeight();
            Set("PortersStrengthRanks", 2);
            Set("PortersStrengthPerRank", 35f);
            var node = LevelTree.Find("m1");
            Assert.True(Levels.Add(node));
            Assert.True(Levels.Add(node));
            Assert.False(Levels.Add(node));
            Assert.Equal(carry + 70f, player.GetMaxCarryWeight(), 2);
        }
    }
}

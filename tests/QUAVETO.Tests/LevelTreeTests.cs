/*
 * Sets the rank count and the per-rank amount of the node m1 through the Levels.Tree settings. It
 * then checks that Levels.Add accepts only that many ranks and that carry weight grows by the
 * per-rank amount for each rank. Dispose undoes the settings first and then restores the custom
 * data copied at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // The settings of the level tree: ranks and what a rank gives, by node.
    [Collection("mod")]
    public class LevelTreeTests : IDisposable
    {
        private readonly Dictionary<string, string> _data;
        private readonly List<Action> _undo = new List<Action>();

        public LevelTreeTests()
        {
            Started.Ensure();
            _data = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
        }

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            TestWorld.PutBackData(_data);
        }

        /// <summary>
        /// Changes a Levels.Tree setting and records how to undo it.
        /// </summary>
        private void Set(string key, object value) => _undo.Add(TestWorld.Set("Levels.Tree", key, value));

        [Fact]
        public void ANodesRanksAndPerRankComeFromItsSettings()
        {
            var player = Player.m_localPlayer;
            // Level 200 and an empty tree, reloaded, so no rank is learnt before the test adds its
            // own.
            player.m_customData[Levels.KeyLevel] = "200";
            player.m_customData[Levels.KeyTree] = "";
            TestWorld.ReloadLevels();
            float carry = player.GetMaxCarryWeight();
            Set("PortersStrengthRanks", 2);
            Set("PortersStrengthPerRank", 35f);
            var node = LevelTree.Find("m1");
            // With two ranks allowed, the first two adds succeed and the third is refused.
            Assert.True(Levels.Add(node));
            Assert.True(Levels.Add(node));
            Assert.False(Levels.Add(node));
            // Two ranks at 35 each add 70 to the carry weight.
            Assert.Equal(carry + 70f, player.GetMaxCarryWeight(), 2);
        }
    }
}

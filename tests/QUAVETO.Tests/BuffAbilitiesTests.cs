using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // A timed self-buff, shown by the swordsman's Blade Dance: its effect on the player for its seconds, with its speed.
    [Collection("mod")]
    public class BuffAbilitiesTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();

        public BuffAbilitiesTests() => Started.Ensure();

        public void Dispose()
        {
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        }

        private void Set<T>(string key, T value)
        {
            var entry = (ConfigEntry<T>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Abilities.Swordsman"), key)];
            T before = entry.Value;
            entry.Value = value;
            _undo.Add(() => entry.Value = before);
        }

        [Fact]
        public void BladeDanceSpeedsThePlayerUpForItsSeconds()
        {
            Set("BladeDanceSeconds", 3f);
            Set("BladeDanceSpeedPercent", 20f);
            var player = Player.m_localPlayer;
            var seman = player.GetSEMan();
            int hash = "SE_QUAVETO_BladeDance".GetStableHashCode();
            var dance = Abilities.Classes.SelectMany(c => c.Pool).OfType<BladeDance>().Single();
            _undo.Add(() => seman.RemoveStatusEffect(hash, true));

            Assert.True(dance.Activate(player));
            var effect = (SE_Stats)seman.GetStatusEffect(hash);
            Assert.Equal(0.2f, effect.m_speedModifier, 3);
            seman.Update(2.9f);
            Assert.True(seman.HaveStatusEffect(hash));
            seman.Update(0.2f);
            Assert.False(seman.HaveStatusEffect(hash));
        }
    }
}

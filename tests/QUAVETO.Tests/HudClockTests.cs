using System;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The clock under the minimap's small biome name.
    [Collection("mod")]
    public class HudClockTests : IDisposable
    {
        private readonly GameObject _hud = new GameObject("Hud");

        public HudClockTests() => Started.Ensure();

        public void Dispose()
        {
            UnityEngine.Object.Destroy(_hud);
            Host.World.Step();
        }

        [Fact]
        public void TheMapShowsTheTimeAndDayUnderTheBiomeName()
        {
            var setting = TestWorld.Setting<bool>("Hud", "Clock");
            var kept = setting.Value;
            var biome = new GameObject("BiomeName", typeof(RectTransform));
            biome.transform.SetParent(_hud.transform);
            var map = _hud.AddComponent<Minimap>();
            map.m_biomeNameSmall = biome.AddComponent<TextMeshProUGUI>();
            map.m_biomeNameSmall.text = "Meadows";
            try
            {
                setting.Value = true;
                Host.World.Step();
                var clock = _hud.GetComponentsInChildren<TMP_Text>(true).Single(t => t != map.m_biomeNameSmall);
                Assert.Matches(new Regex(@"^\d\d:\d\d / Day " + EnvMan.instance.GetDay() + "$"), clock.text);
                Assert.Equal("Meadows", map.m_biomeNameSmall.text);
                setting.Value = false;
                Host.World.Step();
                Assert.False(clock.gameObject.activeSelf);
            }
            finally
            {
                setting.Value = kept;
            }
        }
    }
}

/*
 * Turns on the Hud Clock setting and checks that a QUAVETO_Clock text beside the minimap's small
 * biome name shows the time as hh:mm and the current day. It also checks that the biome name is
 * left as it was and that the clock is hidden when the setting goes off. The finally restores the
 * setting and the biome text and steps once.
 */
using System;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The clock under the minimap's small biome name.
    [Collection("mod")]
    public class HudClockTests
    {
        public HudClockTests() => Started.Ensure();

        [Fact]
        public void TheMapShowsTheTimeAndDayUnderTheBiomeName()
        {
            var setting = TestWorld.Setting<bool>("Hud", "Clock");
            var kept = setting.Value;
            var map = Minimap.instance;
            var biome = map.m_biomeNameSmall.text;
            // A known biome text, so it can be checked that the clock leaves it alone.
            map.m_biomeNameSmall.text = "Meadows";
            try
            {
                setting.Value = true;
                Host.World.Step();
                var clock = map.m_biomeNameSmall.transform.parent.Find("QUAVETO_Clock").GetComponent<TMP_Text>();
                // Two digits, a colon, two digits, then " / Day " and the day from EnvMan.
                Assert.Matches(new Regex(@"^\d\d:\d\d / Day " + EnvMan.instance.GetDay() + "$"), clock.text);
                Assert.Equal("Meadows", map.m_biomeNameSmall.text);
                setting.Value = false;
                Host.World.Step();
                // The same object found earlier is now inactive.
                Assert.False(clock.gameObject.activeSelf);
            }
            finally
            {
                setting.Value = kept;
                map.m_biomeNameSmall.text = biome;
                Host.World.Step();
            }
        }
    }
}

/*
 * Adds a Rain and a Clear environment and a swamp biome entry to the environment manager. It then
 * asks for the swamp's available environments under different values of its weather setting. The
 * swamp starts with two Clear entries, one of them marked as an Ashlands override. Dispose
 * restores the setting and removes the added environments and biome entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // A biome's weather setting takes the place of its vanilla weather list.
    [Collection("mod")]
    public class BiomeSettingsTests : IDisposable
    {
        private static EnvMan _env => EnvMan.instance;
        private readonly EnvSetup _rain = new EnvSetup { m_name = "Rain" }, _clear = new EnvSetup { m_name = "Clear" };
        private readonly BiomeEnvSetup _swamp = new BiomeEnvSetup { m_biome = Heightmap.Biome.Swamp };
        private readonly ConfigEntry<string> _weather;
        private readonly string _kept;

        public BiomeSettingsTests()
        {
            Started.Ensure();
            _weather = TestWorld.Setting<string>("Biomes.Swamp", "Weather");
            _env.m_environments.Add(_rain);
            _env.m_environments.Add(_clear);
            _swamp.m_environments.Add(new EnvEntry { m_environment = "Clear", m_env = _clear });
            _swamp.m_environments.Add(new EnvEntry { m_environment = "Clear", m_env = _clear, m_ashlandsOverride = true });
            _env.m_biomes.Add(_swamp);
            _kept = _weather.Value;
        }

        public void Dispose()
        {
            _weather.Value = _kept;
            _env.m_environments.Remove(_rain);
            _env.m_environments.Remove(_clear);
            _env.m_biomes.Remove(_swamp);
        }

        /// <summary>
        /// Only the sector's biome is set; the list comes from either the weather setting or the
        /// biome's own entries.
        /// </summary>
        private List<EnvEntry> Weather() => _env.GetAvailableEnvironments(new BiomeSector { Biome = Heightmap.Biome.Swamp });

        [Fact]
        public void TheWeatherSettingReplacesTheBiomesListButKeepsTheOverrides()
        {
            // An empty setting leaves the biome's own two entries.
            _weather.Value = "";
            Assert.Equal(2, Weather().Count);
            // Here "rain" matches Rain with weight 2.5, Snowstorm gives no entry, and Clear with
            // weight 0 is dropped; the Ashlands-override Clear entry from the biome's list stays
            // with its weight of 1.
            _weather.Value = "rain:2.5, Snowstorm, Clear:0";
            var list = Weather();
            Assert.Equal(new[] { ("Rain", 2.5f, false), ("Clear", 1f, true) },
                list.Select(e => (e.m_environment, e.m_weight, e.m_ashlandsOverride)));
        }
    }
}

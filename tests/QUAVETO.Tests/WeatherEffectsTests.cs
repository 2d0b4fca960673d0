/*
 * Checks the weather rules by standing the local player on a made biome tile under a named weather
 * and stepping the world. The first test covers freezing damage per tick, raised in a storm and
 * held at a health floor. The second covers the fine day regeneration effect, which follows the
 * DayOnly setting and the weather. Settings go back through the undo list; Dispose also removes
 * both effects and restores the weather, the tiles and the player's health.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The biomes' weather rules on the local player, checked once a second.
    [Collection("mod")]
    public class WeatherEffectsTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();
        private readonly EnvSetup _env;
        private readonly float _health;

        public WeatherEffectsTests()
        {
            Started.Ensure();
            _env = EnvMan.instance.m_currentEnv;
            _health = Player.m_localPlayer.GetHealth();
        }

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
            player.GetSEMan().RemoveStatusEffect("SE_QUAVETO_FineDay".GetStableHashCode(), true);
            EnvMan.instance.m_currentEnv = _env;
            TestWorld.Undo(_undo);
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
            player.SetHealth(_health);
            Host.World.Step();
        }

        private void Set(string section, string key, object value) => _undo.Add(TestWorld.Set(section, key, value));

        // Land of a biome under the player, in this weather.
        private void Stand(Heightmap.Biome biome, string weather)
        {
            var land = new GameObject("Land");
            _made.Add(land);
            land.transform.position = Player.m_localPlayer.transform.position;
            var map = land.AddComponent<Heightmap>();
            map.m_biome = biome;
            map.m_scale = 4f;
            // The weather is a fresh setup that carries only a name.
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = weather };
        }

        // The health the next weather tick takes.
        private static float NextTick()
        {
            var player = Player.m_localPlayer;
            float before = player.GetHealth();
            // Stepping stops at the first health change or after 60 steps, so a tick that takes
            // nothing returns 0 instead of looping forever.
            for (int i = 0; i < 60 && player.GetHealth() == before; i++) Host.World.Step();
            return before - player.GetHealth();
        }

        [Fact]
        public void FreezingHurtsByTheBiomesNumberMoreInAStormAndStopsAtTheFloor()
        {
            Set("Biomes.Mountain", "Freezing", "4");
            Set("Biomes.Mountain", "Frostbite", "0");
            Set("Weather.Freezing", "StormPercent", 150);
            // With WeatherCanKill off, the floor is 10% of max health.
            Set("Difficulty", "WeatherCanKill", false);
            Set("Difficulty", "WeatherMinHealthPercent", 10);
            Stand(Heightmap.Biome.Mountain, "SnowStorm");
            var player = Player.m_localPlayer;
            player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFreezing);
            player.SetHealth(player.GetMaxHealth());

            // Freezing 4 at 150% in a SnowStorm takes 6 a tick.
            Assert.Equal(6f, NextTick(), 2);
            player.SetHealth(player.GetMaxHealth() * 0.1f + 2f);
            // Two points above the floor, the tick takes only those 2, and the next one takes
            // nothing.
            Assert.Equal(2f, NextTick(), 2);
            Assert.Equal(0f, NextTick(), 2);
        }

        [Fact]
        public void AFineDayInItsBiomeSpeedsRegenerationByDayOnlyIfSoSet()
        {
            Set("Biomes.Meadows", "FineDay", true);
            Set("Weather.FineDay", "HealthRegenPercent", 40);
            Set("Weather.FineDay", "DayOnly", false);
            Stand(Heightmap.Biome.Meadows, "Clear");
            var seman = Player.m_localPlayer.GetSEMan();
            int fine = "SE_QUAVETO_FineDay".GetStableHashCode();
            Host.World.Step(60);
            // 40% faster health regeneration shows as a multiplier of 1.4.
            Assert.Equal(1.4f, ((SE_Stats)seman.GetStatusEffect(fine)).m_healthRegenMultiplier, 3);

            Set("Weather.FineDay", "DayOnly", true);
            Host.World.Step(60);
            // With DayOnly on, the effect is present by day and absent at night.
            Assert.Equal(!EnvMan.IsNight(), seman.HaveStatusEffect(fine));
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "Rain" };
            Host.World.Step(60);
            // Rain does not count as a fine day, so the effect goes.
            Assert.False(seman.HaveStatusEffect(fine));
        }
    }
}

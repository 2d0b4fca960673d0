using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Day length: [Time] sets how long the daytime and the night last; the game's day is both together.
    public partial class Plugin
    {
        private static ConfigEntry<int> _dayLength;
        private static ConfigEntry<int> _nightLength;

        // Seconds of one whole day, daytime and night together.
        internal static long TotalSeconds => (long)(_dayLength?.Value ?? 900) + (_nightLength?.Value ?? 900);

        // The running game's day length, or TotalSeconds without one.
        internal static long CycleSeconds() => EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : TotalSeconds;

        private static void BindTime(ConfigFile config)
        {
            _dayLength = ConfigCategories.BindConfig(config, "Time", "DayLengthSeconds", 900,
                "EN: How long the daytime lasts, from dawn (06:00) to dusk (18:00), in real seconds. A whole day is the daytime and the night together. The server value wins. RU: Сколько длится светлое время суток, от рассвета (06:00) до заката (18:00), в реальных секундах. Сутки — это день и ночь вместе. Решает сервер.",
                true, 1, new AcceptableValueRange<int>(60, 86400));
            _nightLength = ConfigCategories.BindConfig(config, "Time", "NightLengthSeconds", 900,
                "EN: How long the night lasts, from dusk to dawn, in real seconds. RU: Сколько длится ночь, от заката до рассвета, в реальных секундах.",
                true, 2, new AcceptableValueRange<int>(0, 86400));
            _dayLength.SettingChanged += (_, __) => ApplyDayLength();
            _nightLength.SettingChanged += (_, __) => ApplyDayLength();
        }

        private static void ApplyDayLength()
        {
            if (EnvMan.instance != null) EnvMan.instance.m_dayLengthSec = TotalSeconds;
        }

        // The clock's fraction of the day at a server time (null: now): 0 midnight, 0.25 dawn, 0.75 dusk.
        // The daytime takes DayLengthSeconds of the cycle and the night NightLengthSeconds, half of it
        // before dawn and half after dusk.
        internal static float GetTrueDisplayFraction(double? time)
        {
            double now = time ?? (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time);
            long cycle = CycleSeconds();
            float at = (float)(now % cycle / cycle);
            float half = (_nightLength?.Value ?? 900) / (float)TotalSeconds / 2f, day = 1f - 2f * half;
            if (at < half) return at / half * 0.25f;
            if (at < half + day) return 0.25f + (at - half) / day * 0.5f;
            return 0.75f + (at - half - day) / half * 0.25f;
        }

        // The game's day takes its length from [Time] as the environment starts.
        [HarmonyPatch(typeof(EnvMan), "Awake")]
        private static class DayLengthPatch
        {
            private static void Postfix(EnvMan __instance) => __instance.m_dayLengthSec = TotalSeconds;
        }
    }
}

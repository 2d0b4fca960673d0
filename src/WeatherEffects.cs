/*
 * Runs biome-dependent weather for the local player alongside the game's own environment handling.
 * Bind creates the shared config entries and one BiomeWeather per biome in ByBiome. Register
 * builds four status-effect templates and a damage-free lightning prefab. A Player.Update postfix
 * calls Tick at most once per second. Tick reads the current biome's settings, adds, refreshes or
 * removes the added effects through Show, and deals weather damage through Hurt, which keeps the
 * health floor. Around Player.UpdateEnvStatusEffects a prefix overwrites EnvMan's static cold, wet
 * and freezing flags and a finalizer puts back the copies it saved, so the override lasts for that
 * one call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>When the player feels cold in a biome: by the weather, never, at night, always.</summary>
    internal enum ColdMode { Vanilla, Off, Night, Always }

    /// <summary>When the player gets wet in a biome: in rain, never, always.</summary>
    internal enum WetMode { Vanilla, Off, Always }

    /// <summary>When a biome's heat weighs on the player: never, by day, at night, always.</summary>
    internal enum TimeMode { Off, Day, Night, Always }

    /// <summary>Weather effects per biome, on top of the vanilla ones.
    /// Bind reads every biome's own section and the shared sections; Register adds the
    /// status effects Frostbite, Heat, AshRain and FineDay. While the local player is in a
    /// biome, EnvMan.s_isCold/s_isWet/s_isFreezing are set by its section around
    /// Player.UpdateEnvStatusEffects and put back afterwards. Freezing per biome is the
    /// damage per second "day / night" (one number = both), 0 = no freezing then,
    /// empty = vanilla.</summary>
    internal static class WeatherEffects
    {
        /// <summary>
        /// Names passed to CloneEffect for the four added effects. Show later finds a player's live
        /// copy by the template's NameHash, so each name must differ from the others and from
        /// vanilla effect names.
        /// </summary>
        private const string FrostbiteName = "SE_QUAVETO_Frostbite";
        private const string HeatName = "SE_QUAVETO_Heat";
        private const string AshRainName = "SE_QUAVETO_AshRain";
        private const string FineDayName = "SE_QUAVETO_FineDay";

        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Read by Hurt and by the floor Tick writes onto vanilla Freezing. Before Bind runs, each
        /// read falls back to false and 5.
        /// </summary>
        private static ConfigEntry<bool> _canKill;
        private static ConfigEntry<int> _minHealth;
        /// <summary>
        /// These multiply only the biome's own freezing damage. Tick floors both at 100, so they
        /// can raise that damage but never lower it.
        /// </summary>
        private static ConfigEntry<int> _stormPercent;
        private static ConfigEntry<int> _wetPercent;
        /// <summary>
        /// Comma-separated weather names, compared through List against the current environment's
        /// m_name, ignoring case.
        /// </summary>
        private static ConfigEntry<string> _stormWeathers;
        /// <summary>
        /// WarmthNeeded is compared against Warmth's count. The two frostbite percentages shape the
        /// Frostbite effect's speed and stamina regen in Tick.
        /// </summary>
        private static ConfigEntry<int> _warmthNeeded;
        private static ConfigEntry<int> _frostbiteSlow;
        private static ConfigEntry<int> _frostbiteStamina;
        /// <summary>
        /// Heat's regen cut and its extra stamina cost are written onto the live Heat effect on
        /// every tick it stays on.
        /// </summary>
        private static ConfigEntry<int> _heatRegen;
        private static ConfigEntry<int> _heatUse;
        private static ConfigEntry<string> _ashWeathers;
        /// <summary>
        /// The thunderstorm list and the five lightning values are read when Tick and Strike act,
        /// so an edit applies from the next bolt on.
        /// </summary>
        private static ConfigEntry<string> _thunderWeathers;
        private static ConfigEntry<float> _lightningDamage;
        private static ConfigEntry<float> _lightningRadius;
        private static ConfigEntry<float> _lightningWarning;
        private static ConfigEntry<float> _lightningMin;
        private static ConfigEntry<float> _lightningMax;
        /// <summary>
        /// FineDay lists the clear weathers. Its two percentages become regen multipliers above 1,
        /// and DayOnly blocks the effect at night.
        /// </summary>
        private static ConfigEntry<string> _fineWeathers;
        private static ConfigEntry<int> _fineHealth;
        private static ConfigEntry<int> _fineStamina;
        private static ConfigEntry<bool> _fineDayOnly;

        /// <summary>
        /// Templates built by Register and handed to ItemManager. Show does nothing while one of
        /// them is null.
        /// </summary>
        private static SE_Stats _frostbite;
        private static SE_Stats _heat;
        private static SE_Stats _ashRain;
        private static SE_Stats _fineDay;

        /// <summary>
        /// Set by EnvUpdatePatch.Prefix only after all three flags are copied. Finalizer restores
        /// them only while it is true, so a prefix that returns early leaves EnvMan untouched.
        /// </summary>
        private static bool _saved;
        private static bool _savedCold;
        private static bool _savedWet;
        private static bool _savedFreezing;

        /// <summary>
        /// True before Bind creates the entry. Until then ByBiome is empty and Here still returns
        /// null, so nothing biome-specific happens.
        /// </summary>
        internal static bool Enabled => _enabled == null || _enabled.Value;

        // A biome's settings, its own config section, bound with the biome's own defaults.
        private sealed class BiomeWeather
        {
            internal ConfigEntry<ColdMode> Cold;
            internal ConfigEntry<WetMode> Wet;
            /// <summary>
            /// Day/night damage text parsed through DayNight. Frostbite uses the same format, but
            /// there a null result is read as 0.
            /// </summary>
            internal ConfigEntry<string> Freezing;
            internal ConfigEntry<string> Frostbite;
            internal ConfigEntry<TimeMode> Heat;
            internal ConfigEntry<float> AshRain;
            /// <summary>
            /// Average bolts per 10 minutes. Tick turns this into a per-tick chance of value/600.
            /// </summary>
            internal ConfigEntry<float> Lightning;
            internal ConfigEntry<bool> FineDay;
        }
        /// <summary>
        /// Filled per biome by Bind from BiomeSettings.All. Here gets null for any biome not bound
        /// there.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, BiomeWeather> ByBiome = new Dictionary<Heightmap.Biome, BiomeWeather>();

        // Each biome's defaults.
        private static readonly Dictionary<Heightmap.Biome, (ColdMode Cold, string Freezing, string Frostbite, TimeMode Heat, float AshRain, float Lightning, bool FineDay)> Defaults = new Dictionary<Heightmap.Biome, (ColdMode, string, string, TimeMode, float, float, bool)>
        {
            { Heightmap.Biome.Meadows, (ColdMode.Vanilla, string.Empty, "0", TimeMode.Off, 0f, 1f, true) },
            { Heightmap.Biome.BlackForest, (ColdMode.Vanilla, string.Empty, "0", TimeMode.Off, 0f, 0f, false) },
            { Heightmap.Biome.Swamp, (ColdMode.Vanilla, string.Empty, "0", TimeMode.Off, 0f, 0f, false) },
            { Heightmap.Biome.Mountain, (ColdMode.Vanilla, "5 / 8", "0", TimeMode.Off, 0f, 0f, false) },
            { Heightmap.Biome.Plains, (ColdMode.Vanilla, string.Empty, "0", TimeMode.Off, 0f, 3f, true) },
            { Heightmap.Biome.Mistlands, (ColdMode.Vanilla, string.Empty, "0", TimeMode.Off, 0f, 0f, false) },
            { Heightmap.Biome.AshLands, (ColdMode.Vanilla, string.Empty, "0", TimeMode.Day, 3f, 0f, false) },
            { Heightmap.Biome.DeepNorth, (ColdMode.Vanilla, "6 / 10", "4 / 8", TimeMode.Off, 0f, 0f, false) },
            { Heightmap.Biome.Ocean, (ColdMode.Vanilla, string.Empty, "0", TimeMode.Off, 0f, 4f, false) },
        };

        // One config entry's day / night -> the damage today would do, without a split each frame.
        private sealed class DayNightValue
        {
            /// <summary>
            /// The text the cached numbers came from. DayNight parses again when the entry's value
            /// no longer equals it, so config edits apply on the next read.
            /// </summary>
            internal string Raw;
            internal float? Day;
            internal float? Night;
        }
        /// <summary>
        /// Keyed by the entry object, so each entry is parsed once per value rather than on every
        /// tick.
        /// </summary>
        private static readonly Dictionary<ConfigEntry<string>, DayNightValue> DayNightCache = new Dictionary<ConfigEntry<string>, DayNightValue>();

        /// <summary>
        /// Until this runs, every entry is null, each reader falls back to its hard-coded default,
        /// and ByBiome is empty. Calling it again replaces each biome's BiomeWeather.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Both Difficulty entries also bound the Freezing floor Tick writes onto the vanilla
            // effect, not only the damage passed through Hurt.
            _canKill = ConfigCategories.BindConfig(config, "Difficulty", "WeatherCanKill", false,
                "EN: When true, weather (freezing, frostbite, ash rain, lightning) can kill. False = its damage stops at WeatherMinHealthPercent. RU: Если true, погода (замерзание, лютый мороз, пепельный дождь, молния) может убить. False — её урон останавливается на WeatherMinHealthPercent.",
                true, 20, null, null, null);
            _minHealth = ConfigCategories.BindConfig(config, "Difficulty", "WeatherMinHealthPercent", 5,
                "EN: With WeatherCanKill false, weather leaves at least this percent of max health. RU: При WeatherCanKill = false погода оставляет не меньше этого процента макс. здоровья.",
                true, 21, new AcceptableValueRange<int>(1, 100), null, null);
            _enabled = ConfigCategories.BindConfig(config, "Weather", "Enabled", true,
                "EN: When true, every biome's weather effects follow its section (Biomes.<biome>: Cold, Wet, Freezing, Frostbite, Heat, AshRain, Lightning, FineDay) and the sections below. False = vanilla cold, wet and freezing, no new effects. The server value wins. RU: Если true, погодные эффекты каждого биома идут по его секции (Biomes.<биом>: Cold, Wet, Freezing, Frostbite, Heat, AshRain, Lightning, FineDay) и секциям ниже. False — ванильные холод, сырость и замерзание, новых эффектов нет. Решает сервер.",
                true, 1, null, null, null);

            // Freezing settings that do not belong to any biome's section.
            _stormPercent = ConfigCategories.BindConfig(config, "Weather.Freezing", "StormPercent", 150,
                "EN: Freezing damage in a snowstorm (StormWeathers), percent of the biome's. RU: Урон замерзания в метель (StormWeathers), в процентах от биомного.",
                true, 1, new AcceptableValueRange<int>(100, 500), null, null);
            _wetPercent = ConfigCategories.BindConfig(config, "Weather.Freezing", "WetPercent", 150,
                "EN: Freezing damage while wet, percent of the biome's: wet clothes freeze. RU: Урон замерзания, пока игрок мокрый, в процентах от биомного: мокрая одежда мёрзнет.",
                true, 2, new AcceptableValueRange<int>(100, 500), null, null);
            // Names must match environment names as List compares them: case is ignored and spaces
            // around commas are trimmed.
            _stormWeathers = ConfigCategories.BindConfig(config, "Weather.Freezing", "StormWeathers", "SnowStorm, Twilight_SnowStorm",
                "EN: Weathers that count as a snowstorm, comma separated (names are in the log line \"vanilla weather of every biome\"). RU: Погоды, которые считаются метелью, через запятую (названия — в строке лога «vanilla weather of every biome»).",
                true, 3, null, null, null);

            // Frostbite
            _warmthNeeded = ConfigCategories.BindConfig(config, "Weather.Frostbite", "WarmthNeeded", 2,
                "EN: Sources of frost resistance that keep frostbite away: every worn piece that resists frost and every such effect (frost resistance mead, a set bonus) counts one. A fire nearby always does. RU: Сколько источников сопротивления морозу спасают от лютого мороза: каждая надетая вещь с сопротивлением морозу и каждый такой эффект (медовуха сопротивления морозу, бонус комплекта) — один. Огонь рядом спасает всегда.",
                true, 1, new AcceptableValueRange<int>(1, 6), null, null);
            _frostbiteSlow = ConfigCategories.BindConfig(config, "Weather.Frostbite", "SlowPercent", 20,
                "EN: How much slower the player moves with frostbite, percent. RU: Насколько медленнее двигается игрок с лютым морозом, в процентах.",
                true, 2, new AcceptableValueRange<int>(0, 90), null, null);
            _frostbiteStamina = ConfigCategories.BindConfig(config, "Weather.Frostbite", "StaminaRegenPercent", 30,
                "EN: How much slower stamina comes back with frostbite, percent. RU: Насколько медленнее восстанавливается выносливость при лютом морозе, в процентах.",
                true, 3, new AcceptableValueRange<int>(0, 100), null, null);

            _heatRegen = ConfigCategories.BindConfig(config, "Weather.Heat", "StaminaRegenPercent", 30,
                "EN: How much slower stamina comes back in the heat, percent. Fire resistance (mead, gear) keeps the heat away. RU: Насколько медленнее восстанавливается выносливость в зной, в процентах. Сопротивление огню (медовуха, снаряжение) спасает от зноя.",
                true, 1, new AcceptableValueRange<int>(0, 100), null, null);
            _heatUse = ConfigCategories.BindConfig(config, "Weather.Heat", "StaminaUsePercent", 20,
                "EN: How much more stamina running, jumping and attacks cost in the heat, percent. RU: Насколько больше выносливости стоят бег, прыжки и атаки в зной, в процентах.",
                true, 2, new AcceptableValueRange<int>(0, 200), null, null);

            // The ash rain and thunderstorm lists are consulted only under the open sky, which
            // Tick takes from the player's roof flag.
            _ashWeathers = ConfigCategories.BindConfig(config, "Weather.AshRain", "Weathers", "Ashlands_ashrain, Ashlands_CinderRain, Ashrain",
                "EN: Weathers that rain ash, comma separated. Under the open sky they burn by the biome's AshRain per second, unless the player resists fire. RU: Погоды с пепельным дождём, через запятую. Под открытым небом они жгут на AshRain биома в секунду, если у игрока нет сопротивления огню.",
                true, 1, null, null, null);

            // Lightning: strikes near the player
            _thunderWeathers = ConfigCategories.BindConfig(config, "Weather.Thunderstorm", "Weathers", "ThunderStorm, Mistlands_thunder, Ashlands_storm",
                "EN: Weathers with lightning, comma separated. Under the open sky a bolt strikes near the player as often as the biome's Lightning says. RU: Погоды с молниями, через запятую. Под открытым небом молния бьёт рядом с игроком так часто, как задаёт Lightning биома.",
                true, 1, null, null, null);
            _lightningDamage = ConfigCategories.BindConfig(config, "Weather.Thunderstorm", "Damage", 30f,
                "EN: Lightning damage to everyone within Radius of the strike. RU: Урон молнии всем в радиусе Radius от удара.",
                true, 2, new AcceptableValueRange<float>(0f, 1000f), null, null);
            _lightningRadius = ConfigCategories.BindConfig(config, "Weather.Thunderstorm", "Radius", 3f,
                "EN: Radius of a strike, meters. RU: Радиус удара молнии в метрах.",
                true, 3, new AcceptableValueRange<float>(1f, 10f), null, null);
            _lightningWarning = ConfigCategories.BindConfig(config, "Weather.Thunderstorm", "WarningSeconds", 1.5f,
                "EN: Seconds of crackling at the spot before the bolt: time to step away. RU: Сколько секунд трещит место удара перед молнией: время отойти.",
                true, 4, new AcceptableValueRange<float>(0.3f, 5f), null, null);
            _lightningMin = ConfigCategories.BindConfig(config, "Weather.Thunderstorm", "MinDistance", 1f,
                "EN: Nearest a bolt strikes from the player, meters. RU: Ближе всего к игроку, куда бьёт молния, в метрах.",
                true, 5, new AcceptableValueRange<float>(0f, 200f), null, null);
            // A MaxDistance below MinDistance is not rejected here. Strike raises the max to the
            // min instead.
            _lightningMax = ConfigCategories.BindConfig(config, "Weather.Thunderstorm", "MaxDistance", 60f,
                "EN: Farthest a bolt strikes from the player, meters: anywhere between MinDistance and this, at random. RU: Дальше всего от игрока, куда бьёт молния, в метрах: в любом месте от MinDistance до этого, наугад.",
                true, 6, new AcceptableValueRange<float>(1f, 200f), null, null);

            _fineWeathers = ConfigCategories.BindConfig(config, "Weather.FineDay", "Weathers", "Clear, Heath clear, Twilight_Clear",
                "EN: Clear weathers that make a fine day in the biomes with FineDay, comma separated; fog, rain and storms are left out. RU: Ясные погоды, которые дают «Прекрасный день» в биомах с FineDay, через запятую; туман, дождь и шторм сюда не входят.",
                true, 1, null, null, null);
            _fineHealth = ConfigCategories.BindConfig(config, "Weather.FineDay", "HealthRegenPercent", 25,
                "EN: Faster health regeneration on a fine day, percent. RU: Насколько быстрее восстанавливается здоровье в прекрасный день, в процентах.",
                true, 2, new AcceptableValueRange<int>(0, 200), null, null);
            _fineStamina = ConfigCategories.BindConfig(config, "Weather.FineDay", "StaminaRegenPercent", 25,
                "EN: Faster stamina regeneration on a fine day, percent. RU: Насколько быстрее восстанавливается выносливость в прекрасный день, в процентах.",
                true, 3, new AcceptableValueRange<int>(0, 200), null, null);
            _fineDayOnly = ConfigCategories.BindConfig(config, "Weather.FineDay", "DayOnly", true,
                "EN: When true, only by day. RU: Если true, только днём.",
                true, 4, null, null, null);

            // Every biome gets the same group of settings under its own section,
            // with the biome's own defaults.
            foreach (var (biome, section, name, title) in BiomeSettings.All)
            {
                // A biome without an entry in Defaults still gets a section, with vanilla cold and
                // freezing, no frostbite, heat, ash or lightning, and no fine day.
                var biomeSection = "Biomes." + section;
                (ColdMode Cold, string Freezing, string Frostbite, TimeMode Heat, float AshRain, float Lightning, bool FineDay) def =
                    Defaults.TryGetValue(biome, out var d) ? d : (ColdMode.Vanilla, string.Empty, "0", TimeMode.Off, 0f, 0f, false);

                // Wet has no per-biome default and always starts as Vanilla. The other settings
                // come from def.
                ByBiome[biome] = new BiomeWeather
                {
                    Cold = ConfigCategories.BindConfig(config, biomeSection, "Cold", def.Cold,
                        $"EN: When the player feels cold in {name} (slower health and stamina regeneration): Vanilla = by the weather, Off = never, Night = at night, Always. Fire, shelter and frost resistance keep it away. RU: Когда игроку холодно, биом «{title}» (медленнее восстанавливаются здоровье и выносливость): Vanilla — по погоде, Off — никогда, Night — ночью, Always — всегда. Огонь, укрытие и сопротивление морозу спасают.",
                        true, 20, null, null, null),
                    Wet = ConfigCategories.BindConfig(config, biomeSection, "Wet", WetMode.Vanilla,
                        $"EN: When the player gets wet in {name} outside, not under a roof: Vanilla = in rain, Off = never, Always = even without rain. RU: Когда игрок мокнет, биом «{title}», снаружи не под крышей: Vanilla — в дождь, Off — никогда, Always — даже без дождя.",
                        true, 21, null, null, null),
                    Freezing = ConfigCategories.BindConfig(config, biomeSection, "Freezing", def.Freezing,
                        $"EN: Freezing in {name} as damage per second \"by day / at night\" (one number = both), for example 5 / 8; 0 = no freezing then. Empty = vanilla (freezing by the weather, vanilla damage). Fire, shelter and frost resistance keep it away. RU: Замерзание, биом «{title}», как урон в секунду «днём / ночью» (одно число — оба), например 5 / 8; 0 — в это время не мёрзнет. Пусто — ваниль (по погоде, ванильный урон). Огонь, укрытие и сопротивление морозу спасают.",
                        true, 22, null, null, null),
                    Frostbite = ConfigCategories.BindConfig(config, biomeSection, "Frostbite", def.Frostbite,
                        $"EN: Frostbite in {name}, damage per second \"by day / at night\", on top of freezing, unless the player is warm enough (Weather.Frostbite). 0 = none. RU: Лютый мороз, биом «{title}», урон в секунду «днём / ночью», поверх замерзания, если игрок одет недостаточно тепло (Weather.Frostbite). 0 — нет.",
                        true, 23, null, null, null),
                    Heat = ConfigCategories.BindConfig(config, biomeSection, "Heat", def.Heat,
                        $"EN: When the heat weighs on the player in {name} (Weather.Heat): Off, Day, Night, Always. RU: Когда игрока изнуряет зной, биом «{title}» (Weather.Heat): Off, Day (днём), Night (ночью), Always (всегда).",
                        true, 24, null, null, null),
                    AshRain = ConfigCategories.BindConfig(config, biomeSection, "AshRain", def.AshRain,
                        $"EN: Fire damage per second from ash rain in {name} (Weather.AshRain weathers, under the open sky). 0 = none. RU: Урон огнём в секунду от пепельного дождя, биом «{title}» (погоды из Weather.AshRain, под открытым небом). 0 — нет.",
                        true, 25, new AcceptableValueRange<float>(0f, 100f), null, null),
                    Lightning = ConfigCategories.BindConfig(config, biomeSection, "Lightning", def.Lightning,
                        $"EN: Lightning bolts near the player in a thunderstorm in {name}, on average per 10 minutes under the open sky (Weather.Thunderstorm). 0 = none. RU: Сколько молний в среднем за 10 минут бьёт рядом с игроком в грозу, биом «{title}», под открытым небом (Weather.Thunderstorm). 0 — нет.",
                        true, 26, new AcceptableValueRange<float>(0f, 600f), null, null),
                    FineDay = ConfigCategories.BindConfig(config, biomeSection, "FineDay", def.FineDay,
                        $"EN: When true, clear weather in {name} makes a fine day: faster health and stamina regeneration (Weather.FineDay). RU: Если true, ясная погода, биом «{title}», даёт «Прекрасный день»: быстрее восстанавливаются здоровье и выносливость (Weather.FineDay).",
                        true, 27, null, null, null)
                };
            }
        }

        /// <summary>
        /// Every call adds the texts and tries the strike prefab again. The four effects are built
        /// and registered only on the first call, since _frostbite is set from then on.
        /// </summary>
        internal static void Register()
        {
            // The word of each weather, in English and Russian
            Shared.AddTexts(new[]
            {
                ("$se_quaveto_frostbite", "Frostbite", "Лютый мороз"),
                ("$se_quaveto_frostbite_tooltip", "The cold bites through: dress warmer (two sources of frost resistance) or find a fire.", "Мороз пробирает насквозь: оденьтесь теплее (два источника сопротивления морозу) или найдите огонь."),
                ("$se_quaveto_heat", "Heat", "Зной"),
                ("$se_quaveto_heat_tooltip", "Stamina comes back slower and runs out faster. Fire resistance helps.", "Выносливость восстанавливается медленнее и тратится быстрее. Помогает сопротивление огню."),
                ("$se_quaveto_ashrain", "Ash rain", "Пепельный дождь"),
                ("$se_quaveto_ashrain_tooltip", "Burning ash falls from the sky: find a roof or resist fire.", "С неба падает горящий пепел: найдите крышу или защиту от огня."),
                ("$se_quaveto_fineday", "Fine day", "Прекрасный день"),
                ("$se_quaveto_fineday_tooltip", "Clear sky: health and stamina come back faster.", "Ясное небо: здоровье и выносливость восстанавливаются быстрее."),
            });

            RegisterStrike();

            if (_frostbite != null) return;

            // Vanilla effects are looked up by object name through Find, which also searches
            // loaded assets when ObjectDB is not ready.
            var freezing = Find<SE_Stats>("Freezing");
            var burning = Find<StatusEffect>("Burning");
            var smoked = Find<StatusEffect>("Smoked");
            // The icon source for Fine Day is Warm, or Rested when Warm is missing.
            var rested = Find<StatusEffect>("Warm") ?? Find<StatusEffect>("Rested");

            // Frostbite starts from vanilla Freezing rather than from nothing. Name gets no icon
            // source, so whatever icon the clone carries is left as it is.
            _frostbite = AbilityHits.CloneEffect<SE_Stats>(freezing, FrostbiteName);
            // Zeroing the tick damage keeps the effect from hurting on its own. Tick deals
            // frostbite damage through Hurt instead, where perks and the health floor apply.
            _frostbite.m_tickInterval = 0f;
            _frostbite.m_healthPerTick = 0f;
            Name(_frostbite, "$se_quaveto_frostbite", null);

            _heat = Make(HeatName, "$se_quaveto_heat", burning);
            // Ash rain takes Smoked's icon, or Burning's when Smoked is missing.
            _ashRain = Make(AshRainName, "$se_quaveto_ashrain", smoked ?? burning);
            _fineDay = Make(FineDayName, "$se_quaveto_fineday", rested);

            // Jotunn's ItemManager places each template in ObjectDB, which is where Show's
            // AddStatusEffect by hash finds it.
            foreach (var effect in new[] { _frostbite, _heat, _ashRain, _fineDay })
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
        }

        // The thunderstorm bolt: a copy of the Obliterator's lightning, with its look only.
        private const string StrikePrefab = "QUAVETO_ThorStrike";
        /// <summary>
        /// The registered damage-free bolt prefab. It is null when the source lightning was not
        /// found, and then Bolt and StrikeLook play an effect by name instead.
        /// </summary>
        private static GameObject _strike;

        private static void RegisterStrike()
        {
            if (_strike != null) return;

            var incinerator = PrefabManager.Instance.GetPrefab("incinerator");
            // Each missing link (no incinerator prefab, no Incinerator component, or no
            // m_lightingAOEs) ends as null and leads to the warning below.
            var lightning = incinerator != null ? incinerator.GetComponent<Incinerator>()?.m_lightingAOEs : null;
            if (lightning == null)
            {
                Shared.Log.LogWarning("QUAVETO: the Obliterator's lightning was not found; thunderstorm bolts keep the old look.");
                return;
            }

            var strike = PrefabManager.Instance.CreateClonedPrefab(StrikePrefab, lightning);
            // Once cloned, the prefab loses every Aoe, including inactive ones. An Aoe on the root
            // loses only its component, because destroying the root would destroy the whole clone.
            // An Aoe on a child takes its child object with it. DestroyImmediate removes them
            // before AddPrefab registers the prefab.
            if (strike == null) return;

            // The copy does no damage: every Aoe goes, with its child object if it has one
            foreach (var aoe in strike.GetComponentsInChildren<Aoe>(true))
                UnityEngine.Object.DestroyImmediate(aoe.gameObject == strike ? (UnityEngine.Object)aoe : aoe.gameObject);

            PrefabManager.Instance.AddPrefab(strike);
            // Set last, so a failed clone leaves _strike null and the next Register call tries
            // again.
            _strike = strike;
        }

        // A new effect with its own name and text, and a vanilla effect's icon
        private static SE_Stats Make(string name, string token, StatusEffect iconOf)
        {
            // Passes no source effect to CloneEffect. Only Frostbite is cloned from a vanilla
            // effect.
            var effect = AbilityHits.CloneEffect<SE_Stats>(null, name);
            Name(effect, token, iconOf);
            return effect;
        }

        private static void Name(SE_Stats effect, string token, StatusEffect iconOf)
        {
            // m_name doubles as the localization token added in Register. The tooltip token
            // appends _tooltip, matching the pairs registered there.
            effect.m_name = token;
            effect.m_tooltip = token + "_tooltip";
            // A ttl of 0 gives the effect no time limit, so it stays until Show removes it when
            // its weather ends.
            effect.m_ttl = 0f;
            // A null iconOf leaves the current icon as it is rather than clearing it.
            if (iconOf != null) effect.m_icon = iconOf.m_icon;
        }

        /// <summary>
        /// Tries ObjectDB by the name's stable hash first. The scan of every loaded object covers
        /// the time before ObjectDB exists, and an ObjectDB entry that is not a T. Returns null
        /// when neither search finds the name.
        /// </summary>
        private static T Find<T>(string name) where T : StatusEffect
        {
            if (ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) is T db) return db;

            foreach (var loaded in Resources.FindObjectsOfTypeAll<T>())
                if (loaded.name == name) return loaded;
            return null;
        }

        // The parsed word lists, one per entry and text.
        private static readonly Dictionary<string, HashSet<string>> Lists = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Parses a comma-separated entry into a case-insensitive set and caches it. For example,
        /// "SnowStorm, Twilight_SnowStorm" gives {SnowStorm, Twilight_SnowStorm}, and " , Clear"
        /// gives {Clear}, since blank items are dropped.
        /// </summary>
        private static HashSet<string> List(ConfigEntry<string> entry)
        {
            // A null entry yields an empty set under the key "/", so every Contains check on it
            // fails.
            var text = entry?.Value ?? string.Empty;
            var key = entry?.Definition.Section + "/" + entry?.Definition.Key;
            // Both the entry's section/key and its text go into the key. Two entries with equal
            // text get separate sets, and a changed value misses the cache and is parsed anew.
            if (!Lists.TryGetValue(key + "\n" + text, out var list))
            {
                list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in text.Split(','))
                {
                    var trimmed = name.Trim();
                    if (trimmed.Length > 0) list.Add(trimmed);
                }
                Lists[key + "\n" + text] = list;
            }
            return list;
        }

        // "day / night" -> the damage today does: one number means both, empty is the vanilla default (null)
        private static float? DayNight(ConfigEntry<string> entry, bool night)
        {
            // Callers read null as vanilla freezing. A missing entry returns the same null.
            if (entry == null) return null;

            var text = entry.Value ?? string.Empty;
            if (!DayNightCache.TryGetValue(entry, out var value) || value.Raw != text)
            {
                value = new DayNightValue { Raw = text, Day = ParseDayNight(text, false), Night = ParseDayNight(text, true) };
                DayNightCache[entry] = value;
            }
            return night ? value.Night : value.Day;
        }

        /// <summary>
        /// Blank text gives null. Otherwise day takes the part before the first slash, and night
        /// takes the second part, or the first when there is no slash. "5 / 8" gives 5 by day and 8
        /// at night, "6" gives 6 for both, and "5 / 8 / 9" ignores the 9.
        /// </summary>
        private static float? ParseDayNight(string text, bool night)
        {
            var trimmed = text.Trim();
            if (trimmed.Length == 0) return null;

            var parts = trimmed.Split('/');
            // Commas become dots so "2,5" reads as 2.5 under the invariant culture, whatever the
            // machine's locale.
            var part = (night && parts.Length > 1 ? parts[1] : parts[0]).Trim().Replace(',', '.');
            // Negatives are raised to 0. Text that does not parse also gives 0, meaning no
            // freezing rather than vanilla: "/ 8" gives 0 by day and 8 at night.
            return float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? Mathf.Max(0f, value)
                : 0f;
        }

        // The weather settings of the biome the player is in, null if it has none
        private static BiomeWeather Here()
        {
            // Null also comes back when the current biome has no bound section, as before Bind.
            if (EnvMan.instance == null) return null;
            return ByBiome.TryGetValue(EnvMan.instance.GetCurrentBiome(), out var settings) ? settings : null;
        }

        /// <summary>
        /// Off, and any other value, gives false. Day and Night follow EnvMan.IsNight at the moment
        /// of the call.
        /// </summary>
        private static bool TimeActive(TimeMode mode) => mode switch
        {
            TimeMode.Day => !EnvMan.IsNight(),
            TimeMode.Night => EnvMan.IsNight(),
            TimeMode.Always => true,
            _ => false
        };

        /// <summary>
        /// Slight resistance and immunity count too, so any fire resistance in the player's
        /// combined modifiers blocks heat and ash rain.
        /// </summary>
        private static bool Resists(Player player, HitData.DamageType type)
        {
            var modifier = player.GetDamageModifiers().GetModifier(type);
            return modifier == HitData.DamageModifier.Resistant
                || modifier == HitData.DamageModifier.VeryResistant
                || modifier == HitData.DamageModifier.SlightlyResistant
                || modifier == HitData.DamageModifier.Immune;
        }

        /// <summary>
        /// Same four modifiers as Resists, but tested on a single entry, since Warmth inspects
        /// items and effects one at a time.
        /// </summary>
        private static bool ResistsFrost(HitData.DamageModifier modifier) =>
            modifier == HitData.DamageModifier.Resistant
            || modifier == HitData.DamageModifier.VeryResistant
            || modifier == HitData.DamageModifier.SlightlyResistant
            || modifier == HitData.DamageModifier.Immune;

        // Sources of frost resistance on the player: worn pieces and status effects
        private static int Warmth(Player player)
        {
            // Each equipped item adds at most one, however many frost entries it has, because of
            // the break; each SE_Stats effect likewise. For example, two frost-resistant armor
            // pieces plus frost resistance mead give 3, which clears the default WarmthNeeded of
            // 2.
            var warmth = 0;
            foreach (var item in player.GetInventory().GetEquippedItems())
            {
                var mods = item?.m_shared?.m_damageModifiers;
                if (mods == null) continue;
                foreach (var mod in mods)
                    if (mod.m_type == HitData.DamageType.Frost && ResistsFrost(mod.m_modifier)) { warmth++; break; }
            }
            foreach (var effect in player.GetSEMan().GetStatusEffects())
            {
                if (!(effect is SE_Stats stats) || stats.m_mods == null) continue;
                foreach (var mod in stats.m_mods)
                    if (mod.m_type == HitData.DamageType.Frost && ResistsFrost(mod.m_modifier)) { warmth++; break; }
            }
            return warmth;
        }

        // A campfire or a warm cozy area right here
        private static bool NearFire(Player player)
        {
            // Either the vanilla campfire effect or a warm cozy area within 1 m of the player's
            // position counts. The result gates only frostbite.
            return player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire)
                || EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.WarmCozyArea, 1f) != null;
        }

        /// <summary>
        /// When the roof flag was not found, the player always counts as under the open sky for ash
        /// rain and lightning.
        /// </summary>
        private static bool UnderRoof(Player player) => UnderRoofRef != null && UnderRoofRef(player);

        /// <summary>
        /// All weather damage to the local player goes through here. With max health 200 and a 5%
        /// floor, the floor is 10. At 25 health a hit of 20 becomes 15, and at 10 health or below
        /// the hit is dropped.
        /// </summary>
        private static void Hurt(Player player, float amount, HitData.HitType type)
        {
            // Cold damage is scaled by the player's perks
            if (type == HitData.HitType.Freezing) amount *= LevelPerks.ColdTakenFactor(player);
            // Checked after the perk scaling, so a factor that brings the amount to 0 drops the
            // hit.
            if (amount <= 0f || player.IsDead()) return;

            // Unless weather may kill, it stops at the set share of max health
            if (!(_canKill?.Value ?? false))
            {
                var floor = player.GetMaxHealth() * Mathf.Clamp(_minHealth?.Value ?? 5, 1, 100) / 100f;
                amount = Mathf.Min(amount, player.GetHealth() - floor);
                if (amount <= 0f) return;
            }

            // The amount goes into the untyped m_damage field, and ApplyDamage is called directly
            // with a Normal modifier rather than through Damage.
            var hit = new HitData { m_point = player.GetTopPoint(), m_hitType = type };
            hit.m_damage.m_damage = amount;
            player.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }

        // Keeps the status effect matching the weather: added while it lasts, removed at its end
        private static void Show(SEMan seman, SE_Stats template, bool on, Action<SE_Stats> setup)
        {
            // Removes the effect when its condition ends and adds it when it starts. Setup runs on
            // every tick the effect stays on, so config edits reach the live copy within about a
            // second.
            if (template == null) return;

            // Lookup uses the template's name hash, the same hash passed to AddStatusEffect and
            // RemoveStatusEffect.
            var hash = template.NameHash();
            var current = seman.GetStatusEffect(hash);

            if (!on)
            {
                if (current != null) seman.RemoveStatusEffect(hash, true);
                return;
            }

            if (current == null) current = seman.AddStatusEffect(hash);
            // If the add returns null, setup is skipped for this tick and tried again on the next.
            if (current is SE_Stats stats) setup(stats);
        }

        // The weather is checked once a second for the local player.
        private static float _timer;

        /// <summary>
        /// Computes every condition fresh on each tick. Settings is null when weather is disabled
        /// or the biome has no section. Then every added effect turns off, no bolts fall, and
        /// vanilla Freezing gets its captured tick damage back.
        /// </summary>
        private static void Tick(Player player)
        {
            var seman = player.GetSEMan();
            var settings = Enabled ? Here() : null;
            var current = EnvMan.instance.GetCurrentEnvironment();
            // An unknown environment gives an empty name, which matches no list.
            var weather = current != null ? current.m_name : string.Empty;
            var night = EnvMan.IsNight();
            // Only ash rain and lightning depend on this flag.
            var open = !UnderRoof(player);

            // Freezing: with a biome number the vanilla damage stops and the biome's hurts instead,
            // more in a snowstorm and while wet.
            var freezingNow = settings != null ? DayNight(settings.Freezing, night) : null;
            // Biome freezing damage is dealt only while vanilla Freezing is on the player.
            // Whatever keeps that effect off, including the flag EnvUpdatePatch clears for a biome
            // value of 0, also stops this damage.
            if (seman.GetStatusEffect(SEMan.s_statusEffectFreezing) is SE_Stats freezing)
            {
                // The vanilla cold hurts itself; when the biome's own freezing rate is in use, it stays quiet
                if (float.IsNaN(_vanillaFreezingTick))
                {
                    // The vanilla values are captured on first sight, before anything here writes
                    // to them. They come from the ObjectDB or asset template, or from this live
                    // instance when no template is found.
                    var vanilla = Find<SE_Stats>("Freezing");
                    _vanillaFreezingTick = vanilla != null ? vanilla.m_healthPerTick : freezing.m_healthPerTick;
                    _vanillaFreezingFloor = vanilla != null ? vanilla.m_healthPerTickMinHealthPercentage : freezing.m_healthPerTickMinHealthPercentage;
                }
                // A biome number silences vanilla tick damage, since the biome's rate is dealt
                // below. Empty text restores the captured vanilla value.
                freezing.m_healthPerTick = freezingNow.HasValue ? 0f : _vanillaFreezingTick;
                var freezingKills = _canKill?.Value ?? false;
                var patched = _vanillaFreezingFloor;
                // The floor becomes the larger of vanilla's floor and WeatherMinHealthPercent as a
                // fraction, so 5 becomes 0.05. With WeatherCanKill on, it stays vanilla.
                if (!freezingKills) patched = Mathf.Max(patched, Mathf.Clamp(_minHealth?.Value ?? 5, 1, 100) / 100f);
                freezing.m_healthPerTickMinHealthPercentage = patched;

                if (freezingNow.HasValue && freezingNow.Value > 0f)
                {
                    var cold = freezingNow.Value;
                    // For example, a night value of 8 in a listed snowstorm at 150% while wet at
                    // 150% gives 8 × 1.5 × 1.5 = 18 per tick, before perks and the floor in Hurt.
                    if (List(_stormWeathers).Contains(weather)) cold *= Mathf.Max(100, _stormPercent?.Value ?? 150) / 100f;
                    if (seman.HaveStatusEffect(SEMan.s_statusEffectWet)) cold *= Mathf.Max(100, _wetPercent?.Value ?? 150) / 100f;
                    Hurt(player, cold, HitData.HitType.Freezing);
                }
            }

            // Empty or missing frostbite text counts as 0 here, unlike freezing.
            var frost = settings != null ? (DayNight(settings.Frostbite, night) ?? 0f) : 0f;
            // Frostbite needs a positive rate, no fire, no shelter and too few warmth sources. It
            // does not need vanilla Freezing to be active.
            var frostbite = frost > 0f
                && !NearFire(player)
                && !player.InShelter()
                && Warmth(player) < Mathf.Max(1, _warmthNeeded?.Value ?? 2);
            Show(seman, _frostbite, frostbite, stats =>
            {
                // SlowPercent 20 gives a speed modifier of -0.2. StaminaRegenPercent 30 gives a
                // regen multiplier of 0.7.
                stats.m_speedModifier = -Mathf.Clamp(_frostbiteSlow?.Value ?? 20, 0, 90) / 100f;
                stats.m_staminaRegenMultiplier = 1f - Mathf.Clamp(_frostbiteStamina?.Value ?? 30, 0, 100) / 100f;
            });
            if (frostbite) Hurt(player, frost, HitData.HitType.Freezing);

            // Unlike ash rain, heat ignores roofs: only the time of day and fire resistance decide
            // it.
            var heat = settings != null && TimeActive(settings.Heat.Value) && !Resists(player, HitData.DamageType.Fire);
            Show(seman, _heat, heat, stats =>
            {
                // StaminaUsePercent 20 puts 0.2 on the run, jump and attack stamina-use modifiers.
                // A regen setting of 30 gives a 0.7 multiplier.
                var fatigue = Mathf.Max(0, _heatUse?.Value ?? 20) / 100f;
                stats.m_staminaRegenMultiplier = 1f - Mathf.Clamp(_heatRegen?.Value ?? 30, 0, 100) / 100f;
                stats.m_runStaminaDrainModifier = fatigue;
                stats.m_jumpStaminaUseModifier = fatigue;
                stats.m_attackStaminaUseModifier = fatigue;
            });

            // Burning ash under the open sky
            var ash = settings != null ? settings.AshRain.Value : 0f;
            var ashRain = ash > 0f && open
                && List(_ashWeathers).Contains(weather)
                && !Resists(player, HitData.DamageType.Fire);
            // The ash effect carries no stats. It shows the icon while the damage below runs.
            Show(seman, _ashRain, ashRain, stats => { });
            // Uses the Burning hit type, so unlike freezing it is not scaled by perks, though the
            // health floor still applies.
            if (ashRain) Hurt(player, ash, HitData.HitType.Burning);

            // A clear day: better health and stamina regeneration
            var fineDay = settings != null
                && settings.FineDay.Value
                && List(_fineWeathers).Contains(weather)
                && (!(_fineDayOnly?.Value ?? true) || !night);
            // With DayOnly off the night check is skipped, so clear nights count too.
            Show(seman, _fineDay, fineDay, stats =>
            {
                // A value of 25 gives 1.25 for both health and stamina regen. Negative values
                // floor at 0, so these only raise regen.
                stats.m_healthRegenMultiplier = 1f + Mathf.Max(0, _fineHealth?.Value ?? 25) / 100f;
                stats.m_staminaRegenMultiplier = 1f + Mathf.Max(0, _fineStamina?.Value ?? 25) / 100f;
            });

            // Lightning: on average the biome's number per 10 minutes, striking near the player
            var lightning = settings != null ? settings.Lightning.Value : 0f;
            // Ticks come about once a second and 10 minutes are 600 seconds, so a chance of
            // Lightning/600 per tick averages the configured count. A setting of 3 gives 0.005 per
            // tick, or 3 bolts per 600 ticks. At 600 every tick strikes.
            if (lightning > 0f && open && List(_thunderWeathers).Contains(weather) && UnityEngine.Random.value < lightning / 600f)
                Strike(player);
        }

        // Crackling at the spot, then after the warning the bolt and the strike's own effect.
        internal static void Bolt(Vector3 at, Action<Vector3> strike)
        {
            // Snaps the target to the solid ground height when ZoneSystem reports one, so the mark
            // and the hit sit on the terrain.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out var height, 1000)) at.y = height;
            // Gets the same 0.3–5 s bounds as the config range, and 1.5 s before Bind.
            var warning = Mathf.Clamp(_lightningWarning?.Value ?? 1.5f, 0.3f, 5f);

            AbilityFx.Play(at, Quaternion.identity, "fx_JotunWitch_LightningBolt_Trigger");
            // The bolt's look and the strike callback both run inside the delayed action. The
            // callback gets the ground-snapped point, so anyone who moved away during the warning
            // is out of range.
            AffixEffects.After(warning, () =>
            {
                if (_strike != null) UnityEngine.Object.Instantiate(_strike, at, Quaternion.identity);
                else AbilityFx.Play(at, Quaternion.identity, "fx_JotunWitch_LightningBolt_Explosion");

                // With a null callback the bolt is only a look.
                strike?.Invoke(at);
            });
        }

        // The bolt's look alone, on the ground at the spot
        internal static void StrikeLook(Vector3 at)
        {
            // Same snapping and look as Bolt, but at once, with no warning and no damage.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out var height, 1000)) at.y = height;
            if (_strike != null) UnityEngine.Object.Instantiate(_strike, at, Quaternion.identity);
            else AbilityFx.Play(at, Quaternion.identity, "fx_JotunWitch_LightningBolt_Explosion");
        }
        /// <summary>
        /// Picks a random horizontal point between MinDistance and MaxDistance from the player and
        /// hands it to Bolt, whose callback deals the damage at the landing point.
        /// </summary>
        private static void Strike(Player player)
        {
            var min = Mathf.Max(0f, _lightningMin?.Value ?? 1f);
            // A max set below the min is raised to it. With min 50 and max 30, every bolt lands 50
            // m away.
            var max = Mathf.Max(min, _lightningMax?.Value ?? 60f);
            var direction = UnityEngine.Random.insideUnitCircle.normalized;
            var distance = UnityEngine.Random.Range(min, max);
            // The offset is flat. The spot keeps the player's height until Bolt snaps it to the
            // ground.
            var spot = player.transform.position + new Vector3(direction.x, 0f, direction.y) * distance;

            Bolt(spot, at =>
            {
                // Radius and damage are read when the bolt lands, not when it is scheduled.
                var radius = Mathf.Clamp(_lightningRadius?.Value ?? 3f, 1f, 10f);
                var damage = Mathf.Max(0f, _lightningDamage?.Value ?? 30f);
                var hit = new List<Character>();
                Character.GetCharactersInRange(at, radius, hit);
                foreach (var character in hit)
                {
                    if (character == null || character.IsDead()) continue;
                    // The local player takes the bolt through Hurt, so the health floor and
                    // WeatherCanKill apply, and OdinEvents is told afterwards.
                    if (character == Player.m_localPlayer)
                    {
                        Hurt((Player)character, damage, HitData.HitType.Undefined);
                        OdinEvents.OnStormStrike((Player)character);
                        continue;
                    }

                    // Other players take nothing from this client's bolt.
                    if (character.IsPlayer()) continue;

                    // Remaining characters get lightning damage through the regular Damage path,
                    // with a push away from the strike point.
                    var enemyHit = new HitData
                    {
                        m_point = character.GetCenterPoint(),
                        m_dir = (character.transform.position - at).normalized,
                        m_pushForce = 30f
                    };
                    enemyHit.m_damage.m_lightning = damage;
                    character.Damage(enemyHit);
                }
            });
        }

        // Once a second, on the local player only.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class UpdatePatch
        {
            /// <summary>
            /// Runs after every Player.Update but acts only for the local, living player outside
            /// the intro, and only while EnvMan exists.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || EnvMan.instance == null || __instance.IsDead() || __instance.InIntro())
                    return;

                _timer += Time.deltaTime;
                if (_timer < 1f) return;
                // Resetting to zero rather than subtracting drops the leftover fraction. Ticks
                // stay at least a second apart, and a long frame causes no catch-up ticks.
                _timer = 0f;

                // A failure is logged by its message and swallowed, so Player.Update keeps running
                // and the next tick tries again.
                try { Tick(__instance); }
                catch (Exception ex) { Shared.Log.LogWarning("QUAVETO: weather effects failed: " + ex.Message); }
            }
        }

        // The player's roof flag and EnvMan's static weather flags, found by name.
        private static readonly AccessTools.FieldRef<Player, bool> UnderRoofRef = Shared.FieldRef<Player, bool>("m_underRoof");
        /// <summary>
        /// Each of the three EnvMan flag refs is null when its field is missing. EnvUpdatePatch
        /// then overrides none of the flags.
        /// </summary>
        private static readonly AccessTools.FieldRef<bool> ColdRef = Flag("s_isCold");
        private static readonly AccessTools.FieldRef<bool> WetRef = Flag("s_isWet");
        private static readonly AccessTools.FieldRef<bool> FreezingRef = Flag("s_isFreezing");

        // The vanilla Freezing's damage and floor, captured once: later reads would
        // return the values written here
        private static float _vanillaFreezingTick = float.NaN;
        /// <summary>
        /// NaN in the tick field is the not-yet-captured mark that Tick tests. The floor is filled
        /// in the same step.
        /// </summary>
        private static float _vanillaFreezingFloor = float.NaN;

        private static AccessTools.FieldRef<bool> Flag(string name)
        {
            try { return AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(EnvMan), name)); }
            catch (Exception) { Shared.Log.LogWarning($"QUAVETO: EnvMan.{name} not found; biome weather keeps the vanilla {name}."); return null; }
        }

        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        private static class EnvUpdatePatch
        {
            /// <summary>
            /// Overrides the flags for the vanilla call only when weather is on, the player is
            /// local, the biome has a section and all three refs exist. In any other case it
            /// returns with _saved false.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                // Only the local player's biome counts
                _saved = false;
                var settings = Enabled && __instance == Player.m_localPlayer ? Here() : null;
                if (settings == null || ColdRef == null || WetRef == null || FreezingRef == null) return;

                // The copies are taken before any write, so Finalizer can put back exactly what
                // EnvMan held.
                _savedCold = ColdRef();
                _savedWet = WetRef();
                _savedFreezing = FreezingRef();
                _saved = true;

                var night = EnvMan.IsNight();
                // Vanilla leaves s_isCold as EnvMan set it. Night follows IsNight at this call.
                switch (settings.Cold.Value)
                {
                    case ColdMode.Off: ColdRef() = false; break;
                    case ColdMode.Night: ColdRef() = night; break;
                    case ColdMode.Always: ColdRef() = true; break;
                }

                // WetMode.Vanilla likewise leaves the flag alone.
                if (settings.Wet.Value == WetMode.Off) WetRef() = false;
                else if (settings.Wet.Value == WetMode.Always) WetRef() = true;

                // Freezing vanishes at 0 and returns when the number is raised
                var freezing = DayNight(settings.Freezing, night);
                // Empty text leaves the vanilla flag. "0 / 8" turns freezing off by day and on at
                // night.
                if (freezing.HasValue) FreezingRef() = freezing.Value > 0f;
            }

            /// <summary>
            /// As a Harmony finalizer it runs after the original even when the original throws, so
            /// the flags come back whenever the prefix saved them.
            /// </summary>
            private static void Finalizer()
            {
                if (!_saved) return;
                // Cleared before restoring, so no later call can restore these copies a second
                // time.
                _saved = false;

                ColdRef() = _savedCold;
                WetRef() = _savedWet;
                FreezingRef() = _savedFreezing;
            }
        }
    }
}

/*
 * Replaces the game's own raid timer with a schedule counted in in-game days, stretches raid
 * durations, switches listed raids off, splits each raid into waves and tags raid-spawned
 * creatures with an idol tier. Bind hooks config changes to Apply, which rewrites every
 * RandomEvent's duration and enabled flag from the values first seen for that event name. On the
 * server, the UpdateRandomEvent prefix holds the vanilla timer at zero and starts an event once
 * the scheduled time has passed. Schedule then draws the next time and saves it as a global key so
 * it survives a reload. The SpawnSystem.Spawn prefix raises SpawningRaid for the length of an
 * event spawn, and MarkRaidCreature reads that flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    internal static class Raids
    {
        /// <summary>
        /// Parsed form of IdolTierByRaid, with case-insensitive keys. TryIdolTier rebuilds it only
        /// when the raw config string differs from _idolTiersRaw.
        /// </summary>
        private static readonly Dictionary<string, int> IdolTiers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Duration and enabled flag as first seen per event name. Apply always works from these,
        /// so a multiplier of 2 applied twice still turns 120 s into 240 s, not 480 s.
        /// </summary>
        private static readonly Dictionary<string, float> VanillaDuration = new Dictionary<string, float>();
        private static readonly Dictionary<string, bool> VanillaEnabled = new Dictionary<string, bool>();
        /// <summary>
        /// Reflected refs to private RandEventSystem fields. Each one is checked for null before
        /// use, and the patch that needs it returns early when it is null.
        /// </summary>
        private static readonly AccessTools.FieldRef<RandEventSystem, float> EventTimerRef =
            Shared.FieldRef<RandEventSystem, float>("m_eventTimer");
        private static readonly AccessTools.FieldRef<RandEventSystem, RandomEvent> RandomEventRef =
            Shared.FieldRef<RandEventSystem, RandomEvent>("m_randomEvent");
        private static readonly AccessTools.FieldRef<RandEventSystem, RandomEvent> ActiveEventRef =
            Shared.FieldRef<RandEventSystem, RandomEvent>("m_activeEvent");

        /// <summary>
        /// Saved as the global key "quaveto_nextraid &lt;seconds&gt;", holding the absolute world
        /// time of the next raid.
        /// </summary>
        private const string NextRaidKey = "quaveto_nextraid";
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _intervalMinDays;
        private static ConfigEntry<float> _intervalMaxDays;
        private static ConfigEntry<float> _durationMultiplier;
        private static ConfigEntry<int> _waves;
        private static ConfigEntry<float> _wavePause;
        private static ConfigEntry<bool> _nightStars;
        private static ConfigEntry<int> _bonusStars;
        private static ConfigEntry<string> _idolTiers;
        private static string _idolTiersRaw;
        internal const string ZdoRaidTier = "quaveto_raidTier"; // true raid tier + 1; absent = not a raid creature
        private static ConfigEntry<string> _disabled;
        /// <summary>
        /// A negative value means nothing is loaded yet. NextRaid then reads the saved key, or
        /// schedules a new time.
        /// </summary>
        private static double _nextRaid = -1;
        /// <summary>
        /// True only inside SpawnSystem.Spawn for an event spawner while raids are enabled.
        /// </summary>
        internal static bool SpawningRaid { get; private set; }

        /// <summary>
        /// False until Bind has run.
        /// </summary>
        internal static bool Enabled => _enabled != null && _enabled.Value;

        /// <summary>
        /// Changes to duration, the disabled list or the master switch re-run Apply right away. An
        /// interval change only clears the cached time. NextRaid then reads the saved key again, so
        /// the new interval takes effect at the next Schedule.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "Raids", "Enabled", true,
                "EN: When true, raids follow the settings below. False keeps vanilla raids. RU: Если true, рейды идут по настройкам ниже. False — ванильные рейды.",
                order: 1);
            _intervalMinDays = ConfigCategories.BindConfig(config, "Raids", "IntervalMinDays", 2f,
                "EN: Fewest in-game days between raids. The world setting for raid rate still stretches or shortens it. RU: Минимум игровых дней между рейдами. Настройка мира «Частота рейдов» по-прежнему растягивает или сжимает его.",
                order: 2, range: new AcceptableValueRange<float>(0.1f, 100f));
            _intervalMaxDays = ConfigCategories.BindConfig(config, "Raids", "IntervalMaxDays", 3f,
                "EN: Most in-game days between raids. The next raid comes at a random time between the two. RU: Максимум игровых дней между рейдами. Следующий рейд — в случайный момент между минимумом и максимумом.",
                order: 3, range: new AcceptableValueRange<float>(0.1f, 100f));
            _durationMultiplier = ConfigCategories.BindConfig(config, "Raids", "DurationMultiplier", 2f,
                "EN: Raid length multiplier. 2 = twice as long as vanilla (for example 120 s becomes 240 s). RU: Множитель длительности рейда. 2 = вдвое дольше ванили (например 120 с становятся 240 с).",
                order: 4, range: new AcceptableValueRange<float>(0.5f, 10f));
            _waves = ConfigCategories.BindConfig(config, "Raids", "Waves", 3,
                "EN: Waves per raid. Creatures arrive during a wave, then none for WavePauseSeconds. 1 = one continuous raid as in vanilla. RU: Сколько волн в рейде. Мобы приходят во время волны, потом WavePauseSeconds никого. 1 = сплошной рейд, как в ванили.",
                order: 5, range: new AcceptableValueRange<int>(1, 10));
            _wavePause = ConfigCategories.BindConfig(config, "Raids", "WavePauseSeconds", 30f,
                "EN: Quiet time between waves, in seconds. RU: Затишье между волнами, в секундах.",
                order: 6, range: new AcceptableValueRange<float>(0f, 600f));
            _nightStars = ConfigCategories.BindConfig(config, "Raids", "NightStars", true,
                "EN: When true, raid creatures roll stars from the preset's night odds even by day. Used only when the preset's RaidMinStars is 0 (and with the Vanilla preset). RU: Если true, мобы рейда получают звёзды по ночным шансам пресета даже днём. Действует, только когда RaidMinStars пресета равно 0 (и в пресете Vanilla).",
                order: 7);
            _bonusStars = ConfigCategories.BindConfig(config, "Raids", "BonusStars", 0,
                "EN: Extra stars added to every raid creature, never above the preset's MaxStars; only when the preset's RaidMinStars is 0. RU: Сколько звёзд добавить каждому мобу рейда, но не выше MaxStars пресета; только когда RaidMinStars пресета равно 0.",
                order: 8, range: new AcceptableValueRange<int>(0, 15));
            _idolTiers = ConfigCategories.BindConfig(config, "Raids", "IdolTierByRaid",
                "army_eikthyr:0, army_theelder:1, foresttrolls:1, skeletons:1, ghosts:1, army_bonemass:2, blobs:2, surtlings:2, wolves:3, army_moder:3, bats:3, army_goblin:4, army_seekers:5, army_gjall:5, army_charred:6",
                "EN: The idol tier a raid's creatures drop, by raid name (event:tier, comma separated; 0 Meadows ... 7 Deep North): the biome the raiders come from, not the one of the base they attack. A raid missing here drops by the biome where the creature dies. RU: Тир идола, который роняют мобы рейда, по имени рейда (событие:тир через запятую; 0 Луга ... 7 Глубокий Север): биом, откуда пришли нападающие, а не биом базы. Рейд, которого здесь нет, роняет по биому, где моб погиб.",
                order: 11);
            _disabled = ConfigCategories.BindConfig(config, "Raids", "Disabled", "bats",
                "EN: Raids that never start, by event name, comma separated. bats is \"You stirred the cauldron\". Other names include army_eikthyr, army_theelder, army_bonemass, army_moder, army_goblin, foresttrolls, blobs, skeletons, surtlings, wolves, ghosts; the full list of this game version is written to the log at startup. RU: Рейды, которые никогда не начинаются, по имени события через запятую. bats — это «Вы размешали котёл». Другие имена, например: army_eikthyr, army_theelder, army_bonemass, army_moder, army_goblin, foresttrolls, blobs, skeletons, surtlings, wolves, ghosts; полный список этой версии игры пишется в лог при запуске.",
                order: 9);

            _enabled.SettingChanged += (_, __) => Apply();
            _durationMultiplier.SettingChanged += (_, __) => Apply();
            _disabled.SettingChanged += (_, __) => Apply();
            _intervalMinDays.SettingChanged += (_, __) => _nextRaid = -1;
            _intervalMaxDays.SettingChanged += (_, __) => _nextRaid = -1;
        }

        // ---- raid list: duration and availability ----

        internal static void Apply()
        {
            // Returns quietly before the event system exists. The Awake and SetupLocations
            // postfixes call Apply again later.
            if (RandEventSystem.instance?.m_events == null) return;
            var disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in (_disabled?.Value ?? string.Empty).Split(','))
            {
                string trimmed = name.Trim();
                if (trimmed.Length > 0)
                    disabled.Add(trimmed);
            }
            bool logged = false;
            var raids = new List<string>();
            foreach (var e in RandEventSystem.instance.m_events)
            {
                if (e == null || string.IsNullOrEmpty(e.m_name)) continue;
                // Captures the vanilla values only the first time a name is seen. logged is
                // therefore true only on a call that met new events, which keeps the raid list
                // from being logged on every Apply.
                if (!VanillaDuration.ContainsKey(e.m_name))
                {
                    logged = true;
                    VanillaDuration[e.m_name] = e.m_duration;
                    VanillaEnabled[e.m_name] = e.m_enabled;
                }
                // Only random events with a positive vanilla duration count as raids. Each is
                // listed with its start message in parentheses.
                if (e.m_random && VanillaDuration[e.m_name] > 0)
                    raids.Add(e.m_name + (string.IsNullOrEmpty(e.m_startMessage) ? "" : " (" + e.m_startMessage + ")"));
                bool raid = Enabled && e.m_random && VanillaDuration[e.m_name] > 0;
                // Example: vanilla 120 s with a multiplier of 2 gives 240 s. With raids disabled,
                // or for a non-raid event, the vanilla duration is restored. Multipliers below 0.5
                // are raised to 0.5.
                e.m_duration = raid ? VanillaDuration[e.m_name] * Math.Max(0.5f, _durationMultiplier.Value) : VanillaDuration[e.m_name];
                bool off = Enabled && (disabled.Contains(e.m_name) || IsDisabledByMessage(e, disabled));
                // An event that is off in vanilla stays off. Names in the list disable an event
                // only while Enabled is true.
                e.m_enabled = VanillaEnabled[e.m_name] && !off;
            }
            if (logged && raids.Count > 0)
                Shared.Log.LogInfo("QUAVETO: raids in this game version: " + string.Join(", ", raids));
        }

        /// <summary>
        /// Matches the part of a "$event_&lt;name&gt;_start" message against the disabled names.
        /// The offset 7 is the length of "$event_", and 13 is that length plus "_start". For
        /// example, "$event_foo_start" (16 chars) yields Substring(7, 3), which is "foo".
        /// </summary>
        private static bool IsDisabledByMessage(RandomEvent ev, HashSet<string> disabled)
        {
            string message = ev.m_startMessage ?? string.Empty;
            if (!message.StartsWith("$event_", StringComparison.Ordinal) || !message.EndsWith("_start", StringComparison.Ordinal))
                return false;
            return disabled.Contains(message.Substring(7, message.Length - 13));
        }

        // ---- raid rate, by in-game time ----

        private static double NextRaid()
        {
            // Returns the cached time when one is set. The caller's guards make sure ZNet.instance
            // exists before the fallback to Schedule.
            if (_nextRaid >= 0)
                return _nextRaid;
            // Parsed with the invariant culture, matching the format Schedule writes.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(NextRaidKey, out string value) &&
                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double saved))
            {
                _nextRaid = saved;
                return _nextRaid;
            }
            Schedule(ZNet.instance.GetTimeSeconds());
            return _nextRaid;
        }

        /// <summary>
        /// Draws a random gap between IntervalMinDays and IntervalMaxDays and scales it by the
        /// world's event rate (at least 0.01). It then converts days to seconds. Example: a roll of
        /// 2.5 days, rate 1 and a 1800 s day give now + 4500 s.
        /// </summary>
        private static void Schedule(double now)
        {
            float min = Math.Max(0.1f, _intervalMinDays.Value);
            // An inverted range collapses to min, and min is at least 0.1 day.
            float max = Math.Max(min, _intervalMaxDays.Value);
            // Uses EnvMan's day length when it is positive, otherwise Plugin.TotalSeconds.
            double day = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : Plugin.TotalSeconds;
            float days = UnityEngine.Random.Range(min, max) * Math.Max(0.01f, Game.m_eventRate);
            _nextRaid = now + days * day;
            if (ZoneSystem.instance != null)
            {
                // The old key is removed first so that only one saved time exists. The value is
                // written rounded to whole seconds.
                ZoneSystem.instance.RemoveGlobalKey(NextRaidKey);
                ZoneSystem.instance.SetGlobalKey(NextRaidKey + " " + _nextRaid.ToString("0", CultureInfo.InvariantCulture));
            }
            Shared.Log.LogInfo(string.Format("QUAVETO: next raid check in {0:0.0} in-game days", (_nextRaid - now) / day));
        }

        // ---- one idol tier per raid ----

        internal static void MarkRaidCreature(GameObject go)
        {
            // Acts only during a raid spawn (see SpawnSystemSpawnPatch). The active event is taken
            // as the raid the creature belongs to.
            if (!SpawningRaid || (UnityEngine.Object)go == (UnityEngine.Object)null || (UnityEngine.Object)RandEventSystem.instance == (UnityEngine.Object)null)
                return;
            ZNetView view = go.GetComponent<ZNetView>();
            RandomEvent raid = RandEventSystem.instance.GetActiveEvent();
            // Creatures of a raid missing from IdolTierByRaid are left unmarked.
            if ((UnityEngine.Object)view == (UnityEngine.Object)null || !view.IsValid() || raid == null || !TryIdolTier(raid.m_name, out int tier))
                return;
            view.GetZDO().Set(ZdoRaidTier, tier + 1);
        }

        /// <summary>
        /// Pairs that lack exactly one colon, have a non-integer tier or have an empty name are
        /// skipped. A repeated name keeps its last tier. A null raid name is looked up as the empty
        /// string, which never matches a stored key.
        /// </summary>
        private static bool TryIdolTier(string raid, out int tier)
        {
            string raw = _idolTiers?.Value ?? "";
            if (raw != _idolTiersRaw)
            {
                _idolTiersRaw = raw;
                IdolTiers.Clear();
                foreach (string pair in raw.Split(','))
                {
                    string[] parts = pair.Split(':');
                    if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int value) && parts[0].Trim().Length > 0)
                        IdolTiers[parts[0].Trim()] = value;
                }
            }
            return IdolTiers.TryGetValue(raid ?? "", out tier);
        }

        /// <summary>
        /// rolled is a creature level, meaning stars plus one. When the preset defines raid stars,
        /// that range replaces the roll: min 1, max 3 gives Range(1, 4), so 1–3 stars or level 2–4.
        /// Otherwise NightStars may re-roll with night odds, and BonusStars is added but capped at
        /// the preset's max stars plus one. For example, rolled 2 with bonus 2 and max 3 gives
        /// min(4, 4) = 4.
        /// </summary>
        internal static int RaidLevel(int rolled)
        {
            if (StarTiers.RaidStars(out int min, out int max))
                return UnityEngine.Random.Range(min, max + 1) + 1;
            if (_nightStars != null && _nightStars.Value)
                rolled = StarTiers.RollStars(true) + 1;
            int bonus = Math.Max(0, _bonusStars?.Value ?? 0);
            return bonus > 0 ? Math.Min(rolled + bonus, StarTiers.PresetMaxStars() + 1) : rolled;
        }

        // ---- schedule, spawner and loot ----

        [HarmonyPatch(typeof(RandEventSystem), "Awake")]
        private static class RandEventSystemAwakePatch
        {
            private static void Postfix()
            {
                // A new event system means a new world session, so the cached time is dropped and
                // reloaded from that world's key.
                _nextRaid = -1;
                Apply();
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "SetupLocations")]
        private static class SetupLocationsPatch
        {
            private static void Postfix()
            {
                // Runs Apply once more after locations are set up. Because of the cached vanilla
                // values, repeated runs do not compound.
                Apply();
            }
        }

        [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
        private static class UpdateRandomEventPatch
        {
            /// <summary>
            /// Runs only on the server. Zeroing the timer on every update keeps vanilla from ever
            /// reaching its own interval, including when the event rate is 0.
            /// </summary>
            private static void Prefix(RandEventSystem __instance)
            {
                if (!Enabled || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (EventTimerRef == null) return;
                EventTimerRef(__instance) = 0f; // raids do not come on their own timer
                if (Game.m_eventRate <= 0f || ZoneSystem.instance == null) return;
                double now = ZNet.instance.GetTimeSeconds();
                if (now < NextRaid()) return;
                // A pending event blocks a start without rescheduling, so the check repeats on the
                // next update.
                if (RandomEventRef != null && RandomEventRef(__instance) != null) return;
                __instance.StartRandomEvent(); // the chance roll vanilla applies does not run here
                Schedule(now);
            }
        }

        [HarmonyPatch(typeof(RandEventSystem), "GetCurrentSpawners")]
        private static class GetCurrentSpawnersPatch
        {
            /// <summary>
            /// Hides the spawner list during the quiet tail of each wave. Example: 240 s duration,
            /// 3 waves, 30 s pause gives 80 s waves, with spawns stopped from 50–80, 130–160 and
            /// 210–240 s after the spawner delay. The pause is clamped to 75% of a wave. Before the
            /// delay the difference is negative, and C#'s % keeps it negative, so the list is left
            /// alone.
            /// </summary>
            private static void Postfix(RandEventSystem __instance, ref List<SpawnSystem.SpawnData> __result)
            {
                if (__result == null || !Enabled || ActiveEventRef == null) return;
                RandomEvent raid = ActiveEventRef(__instance);
                int waves = Math.Max(1, _waves.Value);
                if (raid == null || !raid.m_random || raid.m_duration <= 0f || waves <= 1) return;
                float wave = raid.m_duration / waves;
                float pause = Mathf.Clamp(_wavePause.Value, 0f, wave * 0.75f);
                if ((raid.m_time - raid.m_spawnerDelay) % wave > wave - pause)
                    __result = null;
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static class SpawnSystemSpawnPatch
        {
            /// <summary>
            /// The previous value is saved so nested Spawn calls restore it. The finalizer runs
            /// even when Spawn throws, so the flag never stays raised.
            /// </summary>
            private static void Prefix(bool eventSpawner, out bool __state)
            {
                __state = SpawningRaid;
                SpawningRaid = eventSpawner && Enabled;
            }

            private static void Finalizer(bool __state)
            {
                SpawningRaid = __state;
            }
        }
    }
}

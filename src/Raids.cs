/*
 * Runs raids on its own schedule in place of the game's timed random-event roll. Bind hooks config
 * changes so that Apply rewrites each event's enabled flag and duration from the game's values,
 * remembered the first time each event is seen. On the server, the UpdateRandomEvent prefix holds
 * the game's timer at zero. Once server time passes the check time from NextRaid, and no event
 * runs, it starts an event and calls Schedule, which draws the next time and keeps it in a global
 * key. GetCurrentSpawners is split into waves with quiet gaps. SpawningRaid, set around
 * SpawnSystem.Spawn, gates MarkRaidCreature's tier stamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace QUAVETO
{
    // Automatic raid schedule, replacing the vanilla random_event roll.
    internal static class Raids
    {
        // The "quaveto_nextraid <time>" global key holds the server time of the next raid check.
        private const string NextRaidKey = "quaveto_nextraid";

        // The idol tier of the raid a creature came from, plus one.
        internal const string ZdoRaidTier = "quaveto_raidTier";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _intervalMinDays;
        private static ConfigEntry<float> _intervalMaxDays;
        private static ConfigEntry<float> _durationMultiplier;
        private static ConfigEntry<string> _disabled;
        private static ConfigEntry<int> _waves;
        private static ConfigEntry<float> _wavePause;
        private static ConfigEntry<bool> _nightStars;
        private static ConfigEntry<int> _bonusStars;
        /// <summary>
        /// The last IdolTierByRaid string that was parsed; TryIdolTier rebuilds IdolTiers only when
        /// the config text differs from it.
        /// </summary>
        private static ConfigEntry<string> _idolTiers;
        private static string _idolTiersRaw;
        /// <summary>
        /// Raid name to idol tier. Names match ignoring case, so "Wolves:3" and "wolves:3" are one
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, int> IdolTiers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The game's own duration and enabled flag per event name. Each is filled once and never
        /// cleared, so the multiplier always scales the first value seen. Applying twice gives 240
        /// s from 120 s, not 480 s.
        /// </summary>
        private static readonly Dictionary<string, float> VanillaDuration = new Dictionary<string, float>();
        private static readonly Dictionary<string, bool> VanillaEnabled = new Dictionary<string, bool>();

        /// <summary>
        /// Private fields of RandEventSystem reached by reference. The patches test each ref for
        /// null before calling it; a missing random-event ref counts as no running event.
        /// </summary>
        private static readonly AccessTools.FieldRef<RandEventSystem, float> EventTimerRef = Shared.FieldRef<RandEventSystem, float>("m_eventTimer");
        private static readonly AccessTools.FieldRef<RandEventSystem, RandomEvent> RandomEventRef = Shared.FieldRef<RandEventSystem, RandomEvent>("m_randomEvent");
        private static readonly AccessTools.FieldRef<RandEventSystem, RandomEvent> ActiveEventRef = Shared.FieldRef<RandEventSystem, RandomEvent>("m_activeEvent");

        // Server time of the next raid check. -1 = not drawn.
        private static double _nextRaid = -1d;

        // True while event spawners spawn and the raid settings are enabled.
        internal static bool SpawningRaid { get; private set; }

        /// <summary>
        /// False until Bind has run, so the patches do nothing before the config exists.
        /// </summary>
        internal static bool Enabled
        {
            get { return _enabled != null && _enabled.Value; }
        }

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "Raids", "Enabled", true,
                "EN: When true, raids follow the settings below. False keeps vanilla raids. RU: Если true, рейды идут по настройкам ниже. False — ванильные рейды.",
                order: 1);
            _intervalMinDays = ConfigCategories.BindConfig(config, "Raids", "IntervalMinDays", 2f,
                "EN: Fewest in-game days between raids. The world setting for raid rate still stretches or shortens it. RU: Минимум игровых дней между рейдами. Настройка мира «Частота рейдов» по-прежнему растягивает или сжимает его.",
                order: 2, acceptableValues: new AcceptableValueRange<float>(0.1f, 100f));
            _intervalMaxDays = ConfigCategories.BindConfig(config, "Raids", "IntervalMaxDays", 3f,
                "EN: Most in-game days between raids. The next raid comes at a random time between the two. RU: Максимум игровых дней между рейдами. Следующий рейд — в случайный момент между минимумом и максимумом.",
                order: 3, acceptableValues: new AcceptableValueRange<float>(0.1f, 100f));
            _durationMultiplier = ConfigCategories.BindConfig(config, "Raids", "DurationMultiplier", 2f,
                "EN: Raid length multiplier. 2 = twice as long as vanilla (for example 120 s becomes 240 s). RU: Множитель длительности рейда. 2 = вдвое дольше ванили (например 120 с становятся 240 с).",
                order: 4, acceptableValues: new AcceptableValueRange<float>(0.5f, 10f));
            _waves = ConfigCategories.BindConfig(config, "Raids", "Waves", 3,
                "EN: Waves per raid. Creatures arrive during a wave, then none for WavePauseSeconds. 1 = one continuous raid as in vanilla. RU: Сколько волн в рейде. Мобы приходят во время волны, потом WavePauseSeconds никого. 1 = сплошной рейд, как в ванили.",
                order: 5, acceptableValues: new AcceptableValueRange<int>(1, 10));
            _wavePause = ConfigCategories.BindConfig(config, "Raids", "WavePauseSeconds", 30f,
                "EN: Quiet time between waves, in seconds. RU: Затишье между волнами, в секундах.",
                order: 6, acceptableValues: new AcceptableValueRange<float>(0f, 600f));
            _nightStars = ConfigCategories.BindConfig(config, "Raids", "NightStars", true,
                "EN: When true, raid creatures roll stars from the preset's night odds even by day. Used only when the preset's RaidMinStars is 0 (and with the Vanilla preset). RU: Если true, мобы рейда получают звёзды по ночным шансам пресета даже днём. Действует, только когда RaidMinStars пресета равно 0 (и в пресете Vanilla).",
                order: 7);
            _bonusStars = ConfigCategories.BindConfig(config, "Raids", "BonusStars", 0,
                "EN: Extra stars added to every raid creature, never above the preset's MaxStars; only when the preset's RaidMinStars is 0. RU: Сколько звёзд добавить каждому мобу рейда, но не выше MaxStars пресета; только когда RaidMinStars пресета равно 0.",
                order: 8, acceptableValues: new AcceptableValueRange<int>(0, 15));
            _disabled = ConfigCategories.BindConfig(config, "Raids", "Disabled", "bats",
                "EN: Raids that never start, by event name, comma separated. bats is \"You stirred the cauldron\". Other names include army_eikthyr, army_theelder, army_bonemass, army_moder, army_goblin, foresttrolls, blobs, skeletons, surtlings, wolves, ghosts; the full list of this game version is written to the log at startup. RU: Рейды, которые никогда не начинаются, по имени события через запятую. bats — это «Вы размешали котёл». Другие имена, например: army_eikthyr, army_theelder, army_bonemass, army_moder, army_goblin, foresttrolls, blobs, skeletons, surtlings, wolves, ghosts; полный список этой версии игры пишется в лог при запуске.",
                order: 9);
            _idolTiers = ConfigCategories.BindConfig(config, "Raids", "IdolTierByRaid",
                "army_eikthyr:0, army_theelder:1, foresttrolls:1, skeletons:1, ghosts:1, army_bonemass:2, blobs:2, surtlings:2, wolves:3, army_moder:3, bats:3, army_goblin:4, army_seekers:5, army_gjall:5, army_charred:6",
                "EN: The idol tier a raid's creatures drop, by raid name (event:tier, comma separated; 0 Meadows ... 7 Deep North): the biome the raiders come from, not the one of the base they attack. A raid missing here drops by the biome where the creature dies. RU: Тир идола, который роняют мобы рейда, по имени рейда (событие:тир через запятую; 0 Луга ... 7 Глубокий Север): биом, откуда пришли нападающие, а не биом базы. Рейд, которого здесь нет, роняет по биому, где моб погиб.",
                order: 11);

            // Changes to the enabled flag, the duration or the disabled list take effect at once.
            // Changing an interval only forgets the drawn time, so NextRaid next reads the stored
            // global key and draws only if there is none.
            _enabled.SettingChanged += delegate { Apply(); };
            _durationMultiplier.SettingChanged += delegate { Apply(); };
            _disabled.SettingChanged += delegate { Apply(); };
            _intervalMinDays.SettingChanged += delegate { _nextRaid = -1d; };
            _intervalMaxDays.SettingChanged += delegate { _nextRaid = -1d; };
        }

        // Disabled set onto the game's per-raid `enabled` flag, durations onto the game's `duration`.
        // The game's own values are remembered the first time an event is seen.
        internal static void Apply()
        {
            RandEventSystem system = RandEventSystem.instance;
            // Nothing to apply until the event system and its list exist; both Harmony postfixes
            // call this again later.
            if (system == null || system.m_events == null)
            {
                return;
            }

            // Comma list into a name set, blank entries skipped: "bats, , wolves" gives {bats,
            // wolves}.
            var disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in (_disabled?.Value ?? string.Empty).Split(','))
            {
                string trimmed = name.Trim();
                if (trimmed.Length > 0)
                {
                    disabled.Add(trimmed);
                }
            }

            bool announce = false;
            var listedRaids = new List<string>();
            foreach (RandomEvent ev in system.m_events)
            {
                if (ev == null || string.IsNullOrEmpty(ev.m_name))
                {
                    continue;
                }
                // The first sighting of a name records the game's values and turns on the log
                // line, so the raid list is logged only when new events appear.
                if (!VanillaDuration.ContainsKey(ev.m_name))
                {
                    announce = true;
                    VanillaDuration[ev.m_name] = ev.m_duration;
                    VanillaEnabled[ev.m_name] = ev.m_enabled;
                }
                // Only random events with a positive game duration are listed and lengthened.
                if (ev.m_random && VanillaDuration[ev.m_name] > 0f)
                {
                    listedRaids.Add(ev.m_name + (string.IsNullOrEmpty(ev.m_startMessage) ? "" : " (" + ev.m_startMessage + ")"));
                }
                bool extended = Enabled && ev.m_random && VanillaDuration[ev.m_name] > 0f;
                // Example: a game duration of 120 s with DurationMultiplier 2 becomes 240 s. The
                // multiplier is floored at 0.5. With raids disabled in the config the game's value
                // is written back.
                ev.m_duration = extended ? VanillaDuration[ev.m_name] * Math.Max(0.5f, _durationMultiplier.Value) : VanillaDuration[ev.m_name];
                // Raids also match by their start message.
                bool off = Enabled && (disabled.Contains(ev.m_name) || IsDisabledByMessage(ev, disabled));
                // Starts from the game's own flag, so an event the game disabled stays off.
                // Turning the feature off restores every flag.
                ev.m_enabled = VanillaEnabled[ev.m_name] && !off;
            }

            if (announce && listedRaids.Count > 0)
            {
                Shared.Log.LogInfo("QUAVETO: raids in this game version: " + string.Join(", ", listedRaids));
            }
        }

        // Whether a raid's start message ($event_<name>_start) names a disabled raid.
        private static bool IsDisabledByMessage(RandomEvent ev, HashSet<string> disabled)
        {
            // Example: "$event_bats_start" strips the 7-character prefix and the 6-character
            // suffix, leaving "bats" to look up.
            string message = ev.m_startMessage ?? string.Empty;
            const string prefix = "$event_", suffix = "_start";
            if (!message.StartsWith(prefix, StringComparison.Ordinal) || !message.EndsWith(suffix, StringComparison.Ordinal))
            {
                return false;
            }
            return disabled.Contains(message.Substring(prefix.Length, message.Length - prefix.Length - suffix.Length));
        }

        // Server time of the next raid check: the drawn time, else the one stored under the key,
        // else a fresh draw.
        private static double NextRaid()
        {
            // A cached draw wins; -1 marks none, set at startup, by RandEventSystem.Awake and by
            // interval changes.
            if (_nextRaid >= 0d)
            {
                return _nextRaid;
            }
            string value;
            double stored;
            // The key's value is parsed with the invariant culture, matching how Schedule writes
            // it.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(NextRaidKey, out value) &&
                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out stored))
            {
                _nextRaid = stored;
                return _nextRaid;
            }
            // Neither a cached time nor a stored one, so a new check is drawn from the current
            // server time.
            Schedule(ZNet.instance.GetTimeSeconds());
            return _nextRaid;
        }

        // Commits a raid check at now plus a random time within the configured day range, scaled by
        // the world's raid-rate setting and the day length, and stores it under the key.
        private static void Schedule(double now)
        {
            // Min is floored at 0.1 days and max is raised to min when set lower, so min 3 with
            // max 2 always draws 3 days.
            float min = Math.Max(0.1f, _intervalMinDays.Value);
            float max = Math.Max(min, _intervalMaxDays.Value);
            // Falls back to Plugin.TotalSeconds when there is no EnvMan or its day length is not
            // positive.
            double dayLength = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L ? EnvMan.instance.m_dayLengthSec : Plugin.TotalSeconds;
            // Example: now 1000 s, a draw of 2.5 days, a 1800 s day and event rate 1 give 1000 +
            // 4500 = 5500 s. The rate is floored at 0.01.
            _nextRaid = now + Random.Range(min, max) * dayLength * Math.Max(0.01f, Game.m_eventRate);
            if (ZoneSystem.instance != null)
            {
                // The old entry is removed before the new one is set. The time is written rounded
                // to whole seconds, so 5500.4 is stored as "5500".
                ZoneSystem.instance.RemoveGlobalKey(NextRaidKey);
                ZoneSystem.instance.SetGlobalKey(NextRaidKey + " " + _nextRaid.ToString("0", CultureInfo.InvariantCulture));
            }
            // The logged figure includes the event-rate scaling. In the example, (5500 − 1000) /
            // 1800 = 2.5 days.
            Shared.Log.LogInfo(string.Format("QUAVETO: next raid check in {0:0.0} in-game days", (_nextRaid - now) / dayLength));
        }

        // Records on a new raid creature the idol tier of the raid it came from.
        internal static void MarkRaidCreature(GameObject go)
        {
            // Works only inside a Spawn call made by an event spawner while the raid settings are
            // on.
            if (!SpawningRaid || go == null || RandEventSystem.instance == null)
            {
                return;
            }
            ZNetView view = go.GetComponent<ZNetView>();
            RandomEvent ev = RandEventSystem.instance.GetActiveEvent();
            int tier;
            // A raid missing from IdolTierByRaid leaves the creature unmarked.
            if (view == null || !view.IsValid() || ev == null || !TryIdolTier(ev.m_name, out tier))
            {
                return;
            }
            // Stored as tier + 1, so army_eikthyr at tier 0 is written as 1.
            view.GetZDO().Set(ZdoRaidTier, tier + 1);
        }

        // The idol tier for a raid by name, from the IdolTierByRaid list; raids missing there drop
        // by the biome they occur in.
        private static bool TryIdolTier(string raid, out int tier)
        {
            // The list is reparsed only when its text changed since the last call.
            string raw = _idolTiers?.Value ?? "";
            if (raw != _idolTiersRaw)
            {
                _idolTiersRaw = raw;
                IdolTiers.Clear();
                // Each entry needs exactly one colon and an integer tier, else it is skipped.
                // "wolves:3" maps wolves to 3, "bats" alone is ignored, and a later duplicate
                // overwrites an earlier one.
                foreach (string pair in raw.Split(','))
                {
                    var parts = pair.Split(':');
                    int value;
                    if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out value) && parts[0].Trim().Length > 0)
                    {
                        IdolTiers[parts[0].Trim()] = value;
                    }
                }
            }
            // A null raid name is looked up as "", which finds nothing.
            return IdolTiers.TryGetValue(raid ?? "", out tier);
        }

        // A raid creature's level: drawn from RaidMinStars..RaidMaxStars when the preset sets raid
        // stars, else the rolled level (rerolled on night odds with NightStars) plus BonusStars,
        // capped at the preset's MaxStars + 1.
        internal static int RaidLevel(int rolled)
        {
            int min, max;
            if (StarTiers.RaidStars(out min, out max))
            {
                // Levels are stars + 1, and the int Range excludes its upper bound. RaidMinStars 1
                // with RaidMaxStars 3 gives 1 to 3 stars, which is level 2 to 4.
                return Random.Range(min, max + 1) + 1;
            }
            if (_nightStars != null && _nightStars.Value)
            {
                // NightStars throws the given roll away entirely and rolls again on night odds.
                rolled = StarTiers.RollStars(true) + 1;
            }
            int add = Math.Max(0, _bonusStars?.Value ?? 0);
            // With no bonus the level is returned uncapped. Example: level 2 (one star), bonus 2
            // and preset MaxStars 2 give min(4, 3) = 3.
            return add == 0 ? rolled : Math.Min(rolled + add, StarTiers.PresetMaxStars() + 1);
        }

        // Applied again when the event system wakes and when the zone data is set up.
        [HarmonyPatch(typeof(RandEventSystem), "Awake")]
        private static class RandEventSystemAwakePatch
        {
            /// <summary>
            /// A fresh event system forgets the cached time, so the next check comes from the
            /// world's stored key.
            /// </summary>
            private static void Postfix() { _nextRaid = -1d; Apply(); }
        }

        [HarmonyPatch(typeof(ZoneSystem), "SetupLocations")]
        private static class SetupLocationsPatch
        {
            private static void Postfix() { Apply(); }
        }

        // The game's own timed roll is replaced: on the server, a raid starts once the scheduled
        // time has come and no event runs, and the next check is drawn.
        [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
        private static class UpdateRandomEventPatch
        {
            private static void Prefix(RandEventSystem __instance)
            {
                // Off the server or with raids disabled, the game's own roll runs untouched.
                if (!Enabled || ZNet.instance == null || !ZNet.instance.IsServer() || EventTimerRef == null)
                {
                    return;
                }
                // The game's own event timer is kept at zero.
                ref float eventTimer = ref EventTimerRef(__instance);
                // The prefix lets the game method run afterwards, but its timer never builds up
                // while this schedule is in charge.
                eventTimer = 0f;

                // With the world's event rate at 0, no raid is started, yet the game's timer stays
                // at zero.
                if (Game.m_eventRate <= 0f || ZoneSystem.instance == null)
                {
                    return;
                }

                double now = ZNet.instance.GetTimeSeconds();
                if (now < NextRaid())
                {
                    return;
                }

                RandomEvent active = RandomEventRef != null ? RandomEventRef(__instance) : null;
                if (active != null)
                {
                    return; // An event is running; the overdue check waits until it ends.
                }
                // The next check is drawn from now, whether or not StartRandomEvent picked an
                // event. The interval therefore counts from this start.
                __instance.StartRandomEvent();
                Schedule(now);
            }
        }

        // With several waves, no creatures spawn during the last WavePauseSeconds of each wave's
        // share of the raid.
        [HarmonyPatch(typeof(RandEventSystem), "GetCurrentSpawners")]
        private static class GetCurrentSpawnersPatch
        {
            private static void Postfix(RandEventSystem __instance, ref List<SpawnSystem.SpawnData> __result)
            {
                if (__result == null || !Enabled || ActiveEventRef == null)
                {
                    return;
                }
                RandomEvent ev = ActiveEventRef(__instance);
                // Example: a 240 s raid with 3 waves gives 80 s waves. The pause of 30 s is
                // clamped to at most 60 s. Time counts from the spawner delay, and spawning stops
                // where that time modulo 80 exceeds 50. Creatures come at 0–50, 80–130 and 160–210
                // s.
                int waves = Math.Max(1, _waves.Value);
                if (ev == null || !ev.m_random || ev.m_duration <= 0f || waves <= 1)
                {
                    return;
                }
                float wave = ev.m_duration / waves;
                float pause = Mathf.Clamp(_wavePause.Value, 0f, wave * 0.75f);
                // Before the spawner delay the difference is negative, so the remainder is too and
                // nothing is cut. A pause of 0 never cuts, since the remainder stays below the
                // wave length.
                if ((ev.m_time - ev.m_spawnerDelay) % wave > wave - pause)
                {
                    __result = null;
                }
            }
        }

        // Marks spawns by event spawners while the raid settings are enabled.
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static class SpawnSystemSpawnPatch
        {
            private static void Prefix(bool eventSpawner, out bool __state)
            {
                // The previous value is kept and put back in the Finalizer, which Harmony runs
                // even when Spawn throws. Nested calls therefore restore the outer state.
                __state = SpawningRaid;
                SpawningRaid = eventSpawner && Enabled;
            }
            private static void Finalizer(bool __state) { SpawningRaid = __state; }
        }
    }
}

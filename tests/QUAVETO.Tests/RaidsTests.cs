/*
 * Checks the mod's raid schedule against a fresh RandEventSystem built for each test. Events
 * disables the world's own event system and builds an inactive object, fills in the events and
 * only then activates it, so the mod sees them as the system wakes. Dispose destroys these objects
 * and restores the world's system as both enabled and the static instance. The tests cover
 * duration scaling and disabling, waves with pauses, the server's timer with the next check kept
 * as a global key, and the raid tier stored on raiders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The raid schedule: the game's raids lengthened or switched off, waves with pauses, the next check kept in the world, raiders marked with their idol tier.
    [Collection("mod")]
    public class RaidsTests : IDisposable
    {
        /// <summary>
        /// Global key holding the time of the next raid check, stored as the key name, a space and
        /// the time.
        /// </summary>
        private const string NextRaidKey = "quaveto_nextraid";
        /// <summary>
        /// Event systems and spawned raiders, destroyed through ZNetScene in Dispose.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        // The world's own event system, which rests while a test's world has its own.
        private readonly RandEventSystem _world;

        public RaidsTests()
        {
            Started.Ensure();
            _world = ZNet.instance.GetComponent<RandEventSystem>();
        }

        public void Dispose()
        {
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            _world.enabled = true;
            RandEventSystem.instance = _world;
        }

        private static ConfigEntry<T> Setting<T>(string key) => TestWorld.Setting<T>("Raids", key);

        // The game's event system with these events as it wakes with the world.
        private RandEventSystem Events(params RandomEvent[] list)
        {
            _world.enabled = false;
            var go = new GameObject("RandEventSystem");
            _made.Add(go);
            go.SetActive(false);
            var events = go.AddComponent<RandEventSystem>();
            events.m_events.AddRange(list);
            go.SetActive(true);
            return events;
        }

        [Fact]
        public void RaidsLastTheirTimeTimesTheMultiplierAndTheDisabledOnesAreOffUntilTheScheduleIs()
        {
            // The system starts empty and the events are added after it is created, so the
            // settings must apply to them when the values change.
            var events = Events();
            var plain = new RandomEvent { m_name = "quaveto_tests_trolls", m_duration = 120f };
            var byMessage = new RandomEvent { m_name = "quaveto_tests_pack", m_duration = 120f, m_startMessage = "$event_quaveto_tests_wolves_start" };
            events.m_events.AddRange(new[] { plain, byMessage });
            var multiplier = Setting<float>("DurationMultiplier");
            var disabled = Setting<string>("Disabled");
            var (keptMultiplier, keptDisabled) = (multiplier.Value, disabled.Value);
            try
            {
                // The pack event is named differently but its start message contains
                // quaveto_tests_wolves, so it is disabled by its message. Bats has no event here.
                disabled.Value = "bats, quaveto_tests_wolves";
                multiplier.Value = 3f;
                // 120 s times the multiplier 3 gives 360 s, read at once without a world step.
                Assert.Equal((360f, true), (plain.m_duration, plain.m_enabled));
                Assert.Equal((360f, false), (byMessage.m_duration, byMessage.m_enabled));
                // With the schedule off, the stored duration and enabled flag return to the game's
                // own values.
                Setting<bool>("Enabled").Value = false;
                Assert.Equal((120f, true), (byMessage.m_duration, byMessage.m_enabled));
            }
            finally
            {
                Setting<bool>("Enabled").Value = true;
                multiplier.Value = keptMultiplier;
                disabled.Value = keptDisabled;
            }
        }

        [Fact]
        public void EachWaveEndsInAPauseWithoutSpawners()
        {
            var events = Events();
            var raid = new RandomEvent { m_name = "quaveto_tests_waves", m_duration = 240f };
            // A single spawn entry, so a null return can only come from the pause.
            raid.m_spawn.Add(new SpawnSystem.SpawnData());
            events.m_activeEvent = raid;
            var waves = Setting<int>("Waves");
            var pause = Setting<float>("WavePauseSeconds");
            var (keptWaves, keptPause) = (waves.Value, pause.Value);
            // Three waves of 80 s, the last 30 s of each without spawners.
            waves.Value = 3;
            pause.Value = 30f;
            try
            {
                raid.m_time = 45f;
                // 240 s split into 3 waves gives 80 s each. At 45 s the first wave is still
                // spawning, and spawning stops at 50 s.
                Assert.NotNull(events.GetCurrentSpawners());
                raid.m_time = 55f;
                // At 55 s the first wave is in its 30 s pause.
                Assert.Null(events.GetCurrentSpawners());
                raid.m_time = 85f;
                // At 85 s the second wave has begun.
                Assert.NotNull(events.GetCurrentSpawners());
            }
            finally
            {
                waves.Value = keptWaves;
                pause.Value = keptPause;
            }
        }

        [Fact]
        public void TheServerKeepsTheGamesTimerAtZeroAndTheNextCheckInTheWorld()
        {
            // Starting without the key makes the server schedule a fresh check in this step.
            ZoneSystem.instance.RemoveGlobalKey(NextRaidKey);
            var events = Events();
            try
            {
                events.m_eventTimer = 100f;
                Host.World.Step();
                // The server keeps the game's own timer down to a single fixed step instead of
                // letting it count.
                Assert.Equal(Time.fixedDeltaTime, events.m_eventTimer);
                Assert.True(ZoneSystem.instance.GetGlobalKey(NextRaidKey, out string value));
                // A raid day is the day length scaled by the game's event rate. The check must
                // fall between the minimum and maximum interval in such days from now, with one
                // second of slack on each side.
                double day = EnvMan.instance.m_dayLengthSec * Game.m_eventRate, now = ZNet.instance.GetTimeSeconds();
                Assert.InRange(double.Parse(value, CultureInfo.InvariantCulture),
                    now + Setting<float>("IntervalMinDays").Value * day - 1, now + Setting<float>("IntervalMaxDays").Value * day + 1);
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey(NextRaidKey);
            }
        }

        [Fact]
        public void OnceTheCheckIsDueTheServerBeginsAnEnabledRaid()
        {
            // The world's next raid check is due; bats is off by default.
            ZoneSystem.instance.SetGlobalKey(NextRaidKey + " 0");
            try
            {
                var events = Events(new RandomEvent { m_name = "bats", m_duration = 120f }, new RandomEvent { m_name = "quaveto_tests_trolls", m_duration = 120f });
                Host.World.Step();
                // With bats off, only the test's troll event can start.
                Assert.Equal("quaveto_tests_trolls", events.GetCurrentRandomEvent()?.m_name);
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey(NextRaidKey);
            }
        }

        [Fact]
        public void RaidersCarryTheIdolTierOfTheirRaid()
        {
            var events = Events();
            events.m_activeEvent = new RandomEvent { m_name = "wolves" };
            var wolf = ZNetScene.instance.GetPrefab("Wolf");
            // The characters that existed before the spawn are recorded, so the raider is the one
            // new character afterwards.
            var before = new HashSet<Character>(Character.GetAllCharacters());
            var system = new GameObject("SpawnSystem").AddComponent<SpawnSystem>();
            _made.Add(system.gameObject);
            // The raid is active on this event system, so the mod tags the spawned wolf.
            system.Spawn(new SpawnSystem.SpawnData { m_prefab = wolf }, new Vector3(-5000f, 40f, -5000f), true);
            var raider = Character.GetAllCharacters().Single(c => !before.Contains(c));
            _made.Add(raider.gameObject);
            // wolves:3 in IdolTierByRaid, kept plus one.
            Assert.Equal(4, raider.GetComponent<ZNetView>().GetZDO().GetInt(Raids.ZdoRaidTier));
        }
    }
}

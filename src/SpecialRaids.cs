/*
 * Turns some raids into special raids by spawning extra mini-bosses next to a raider while the
 * raid spawns. RaidSpawned keys the raid by event name and start minute, decides each key once
 * through IsSpecial, and calls Spawn for each boss. Spawn tags each boss with a ZDO flag. Is reads
 * that flag back, and the health, damage and speed factor methods return the configured
 * multipliers only for tagged characters. The shared state is the Decided set, which is cleared on
 * each Game.Start, the _spawning guard, and, in EveryDays mode, a world global key holding the day
 * of the last special raid.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // How a raid becomes special: by chance each raid, or the first one every so many days.
    internal enum SpecialRaidMode { Chance, EveryDays }

    // Some raids arrive with special mini-bosses. Turned off by default: Enabled = false.
    // Whether a raid is special is decided once per raid (the event name and the minute
    // it started at) and remembered for that event. Which bosses: Bonecaller (Костезов Хель)
    // and the chieftains (the keys of their sections). They never despawn in daylight,
    // hunt players, and the message goes out to the players near the raid.
    // Their stars, health, damage and ability speed apply on top of everything else.
    internal static class SpecialRaids
    {
        private const string Section = "Raids.Special";
        /// <summary>
        /// ZDO key of the bool that marks a raid boss; Spawn sets it by name and Is reads it
        /// through RaidBossHash.
        /// </summary>
        internal const string ZdoRaidBoss = "quaveto_raidBoss";
        /// <summary>
        /// Global key name; IsSpecial stores the day of the last special raid as its value.
        /// </summary>
        private const string LastDayKey = "quaveto_specialraid";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<SpecialRaidMode> _mode;
        private static ConfigEntry<int> _everyDays;
        private static ConfigEntry<float> _chance;
        private static ConfigEntry<string> _events;
        private static ConfigEntry<string> _bosses;
        private static ConfigEntry<int> _count;
        private static ConfigEntry<int> _stars;
        private static ConfigEntry<float> _health;
        private static ConfigEntry<float> _damage;
        private static ConfigEntry<float> _speed;

        /// <summary>
        /// True while RaidSpawned is spawning its own bosses, so a nested RaidSpawned call made
        /// during that work returns at once.
        /// </summary>
        private static bool _spawning;

        /// <summary>
        /// Stable hash of ZdoRaidBoss, the same hash the ZDO computes when the flag is set by name,
        /// so Is can read the flag without hashing each time.
        /// </summary>
        private static readonly int RaidBossHash =
            StringExtensionMethods.GetStableHashCode(ZdoRaidBoss);
        /// <summary>
        /// Reads Character's private m_nview directly; when this accessor is null, Is falls back to
        /// GetComponent.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef =
            Shared.FieldRef<Character, ZNetView>("m_nview");

        /// <summary>
        /// Keys of the form "event|minute" already decided this session, special or not; a decided
        /// key makes every later raider of that raid return early.
        /// </summary>
        private static readonly HashSet<string> Decided = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Message key with its English and Russian text, registered at the end of Bind;
        /// RaidSpawned shows it through "$msg_quaveto_specialraid".
        /// </summary>
        private static readonly (string key, string en, string ru)[] Texts =
        {
            ("msg_quaveto_specialraid",
                "A special raid: a mini-boss comes with the attackers!",
                "Особый рейд: с нападающими пришёл мини-босс!"),
        };

        /// <summary>
        /// False until Bind has run.
        /// </summary>
        private static bool On => _enabled != null && _enabled.Value;

        internal static void Bind(ConfigFile config)
        {
            // Each entry takes the next order number, so the entries keep the order they are bound
            // in.
            var order = 1;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", false,
                "EN: When true, some raids are special: they bring mini-bosses (Bosses) along with "
                + "their creatures. Off by default. "
                + "RU: Если true, часть рейдов — особые: с мобами приходят мини-боссы (Bosses). "
                + "По умолчанию выключено.",
                true, order++);
            _mode = ConfigCategories.BindConfig(config, Section, "Mode", SpecialRaidMode.Chance,
                "EN: Chance: every raid is special with ChancePercent. EveryDays: the first raid once "
                + "EveryDays game days have passed since the last special raid (the first one from day "
                + "EveryDays). "
                + "RU: Chance — каждый рейд особый с шансом ChancePercent. EveryDays — первый рейд после "
                + "того, как с прошлого особого прошло EveryDays игровых дней (первый — начиная с дня "
                + "EveryDays).",
                true, order++);
            _chance = ConfigCategories.BindConfig(config, Section, "ChancePercent", 25f,
                "EN: Mode Chance: chance that a raid is special, rolled once per raid (100 = every raid, "
                + "0 = never). "
                + "RU: Режим Chance: шанс, что рейд окажется особым, один бросок на рейд (100 — каждый, "
                + "0 — никогда).",
                true, order++, new AcceptableValueRange<float>(0f, 100f));
            _everyDays = ConfigCategories.BindConfig(config, Section, "EveryDays", 10,
                "EN: Mode EveryDays: game days between two special raids. "
                + "RU: Режим EveryDays: игровых дней между двумя особыми рейдами.",
                true, order++, new AcceptableValueRange<int>(1, 1000));
            _events = ConfigCategories.BindConfig(config, Section, "Events", "",
                "EN: The raids that may be special, by event name, comma separated (see [Raids] Disabled "
                + "for the names); empty = every raid. "
                + "RU: Рейды, которые могут быть особыми, по имени события через запятую (имена — см. "
                + "[Raids] Disabled); пусто — любой рейд.",
                true, order++);
            _bosses = ConfigCategories.BindConfig(config, Section, "Bosses", "Bonecaller",
                "EN: The mini-bosses a special raid may bring, comma separated, one picked at random for "
                + "each: Bonecaller (Hel's Bonecaller) and the chieftains by the keys of their sections: "
                + "BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth. A chieftain keeps "
                + "its gems, idols and abilities. "
                + "RU: Мини-боссы, которых может привести особый рейд, через запятую, для каждого "
                + "выбирается случайный: Bonecaller (Костезов Хель) и вожаки по ключам их секций: "
                + "BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth. Вожак сохраняет "
                + "свои самоцветы, идолы и способности.",
                true, order++);
            _count = ConfigCategories.BindConfig(config, Section, "Count", 1,
                "EN: Mini-bosses a special raid brings. "
                + "RU: Сколько мини-боссов приводит особый рейд.",
                true, order++, new AcceptableValueRange<int>(1, 10));
            _stars = ConfigCategories.BindConfig(config, Section, "Stars", 2,
                "EN: Stars of a special raid's mini-bosses (2 = level 3); -1 = their own (a chieftain's "
                + "top stars, the raid's for the Bonecaller). "
                + "RU: Звёзды мини-боссов особого рейда (2 — уровень 3); -1 — свои (у вожака — высшие "
                + "звёзды пресета, у Костезова — как у рейда).",
                true, order++, new AcceptableValueRange<int>(-1, 15));
            _health = ConfigCategories.BindConfig(config, Section, "HealthPercent", 100f,
                "EN: Health of a special raid's mini-boss in percent, on top of everything else (stars, "
                + "biome, players online, the chieftain's own percent). "
                + "RU: Здоровье мини-босса особого рейда в процентах, поверх всего остального (звёзды, "
                + "биом, игроки, процент вожака).",
                true, order++, new AcceptableValueRange<float>(10f, 1000f));
            _damage = ConfigCategories.BindConfig(config, Section, "DamagePercent", 100f,
                "EN: Its blows and abilities in percent, on top of everything else. "
                + "RU: Его удары и способности в процентах, поверх всего остального.",
                true, order++, new AcceptableValueRange<float>(10f, 1000f));
            _speed = ConfigCategories.BindConfig(config, Section, "AbilitySpeedPercent", 100f,
                "EN: How often it casts, in percent (200 = its cooldowns are halved). "
                + "RU: Как часто колдует, в процентах (200 — перезарядки вдвое короче).",
                true, order++, new AcceptableValueRange<float>(10f, 1000f));

            Shared.AddTexts(Texts);
        }

        /// <summary>
        /// True only for a non-player whose valid ZDO carries the raid boss flag; null, players and
        /// characters without a valid view give false.
        /// </summary>
        internal static bool Is(Character character)
        {
            var view = character == null || character.IsPlayer()
                ? null
                : ViewRef != null ? ViewRef(character) : character.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetBool(RaidBossHash, false);
        }

        internal static float HealthFactor(Character character)
        {
            if (!Is(character)) return 1f;
            // The percent becomes a factor: HealthPercent 250 gives 2.5. Values outside 10 to 1000
            // are clamped first, and an unbound setting counts as 100.
            return Mathf.Clamp(_health?.Value ?? 100f, 10f, 1000f) / 100f;
        }

        internal static float DamageFactor(Character character)
        {
            if (!Is(character)) return 1f;
            // Same scale as HealthFactor: DamagePercent 50 gives 0.5.
            return Mathf.Clamp(_damage?.Value ?? 100f, 10f, 1000f) / 100f;
        }

        internal static float SpeedFactor(Character character)
        {
            if (!Is(character)) return 1f;
            // Returns a rate: 200 gives 2, which the setting describes as halved cooldowns.
            return Mathf.Clamp(_speed?.Value ?? 100f, 10f, 1000f) / 100f;
        }

        internal static void RaidSpawned(GameObject raider)
        {
            // Runs only while Raids reports a raid spawn in progress, with the feature on and the
            // event and network systems present.
            if (_spawning || !On || raider == null || !Raids.SpawningRaid
                || RandEventSystem.instance == null || ZNet.instance == null) return;

            var raid = RandEventSystem.instance.GetActiveEvent();
            var events = _events?.Value ?? string.Empty;
            // An empty Events list admits every raid; otherwise the active event's name must be in
            // it.
            if (raid == null || !string.IsNullOrWhiteSpace(events) && !Bonecaller.InList(events, raid.m_name))
                return;

            // The minute the raid started at is the same from any side.
            var minute = (long)((ZNet.instance.GetTimeSeconds() - raid.m_time) / 60d);
            // The key names no world; ResetPatch clears Decided on each Game.Start, so keys from
            // one session do not carry into the next.
            var key = raid.m_name + "|" + minute;
            // Add fails for a key already decided, so only the first raider triggers the decision,
            // and a raid found not special is never rolled again.
            if (!Decided.Add(key)) return;
            if (!IsSpecial(raid, key)) return;

            // Checked after the decision: if a living raid boss is within 150 m of this raider,
            // nothing is spawned, and the key stays decided, so later raiders of this raid do not
            // try again.
            var center = raider.transform.position;
            foreach (var character in Character.GetAllCharacters())
            {
                if (Is(character) && !character.IsDead()
                    && Vector3.Distance(character.transform.position, center) < 150f)
                    return;
            }

            var picks = new List<string>();
            // Unknown names are dropped, but duplicates stay and weigh the draw: with both names
            // valid, "Bonecaller, Swamp, Swamp" picks Swamp two times in three. An unbound setting
            // counts as Bonecaller.
            foreach (var part in (_bosses?.Value ?? "Bonecaller").Split(','))
            {
                var trimmed = part.Trim();
                if (trimmed.Length == 0) continue;
                if (trimmed.Equals("Bonecaller", StringComparison.OrdinalIgnoreCase)
                    || Chieftains.FindKind(trimmed) != null)
                    picks.Add(trimmed);
            }
            if (picks.Count == 0) return;

            _spawning = true;
            try
            {
                // Each boss draws its own name, so Count 3 with two names may bring the same kind
                // three times.
                var count = Mathf.Clamp(_count?.Value ?? 1, 1, 10);
                var spawned = 0;
                for (var i = 0; i < count; i++)
                {
                    if (Spawn(picks[UnityEngine.Random.Range(0, picks.Count)], raider) != null)
                        spawned++;
                }
                // The message and log follow only if at least one boss really spawned; the message
                // reaches players within 80 m of the first raider.
                if (spawned > 0)
                {
                    Player.MessageAllInRange(center, 80f, MessageHud.MessageType.Center,
                        "$msg_quaveto_specialraid", null);
                    Shared.Log.LogInfo($"QUAVETO: the raid {raid.m_name} is special: {spawned} mini-boss(es).");
                }
            }
            finally
            {
                // Reset in finally, so an exception from Spawn does not leave RaidSpawned blocked
                // for the rest of the session.
                _spawning = false;
            }
        }

        private static bool IsSpecial(RandomEvent raid, string key)
        {
            if ((_mode?.Value ?? SpecialRaidMode.Chance) == SpecialRaidMode.Chance)
            {
                // Uses a stable hash of the raid key and world UID instead of a random roll, so
                // the same raid in the same world gives the same answer on any machine.
                var hash = (uint)StringExtensionMethods.GetStableHashCode(key + "|" + ZNet.instance.GetWorldUID());
                // The hash maps onto 0 to 100: 858993459 gives 20, which is special at
                // ChancePercent 25, while 1073741824 gives just over 25 and is not. ChancePercent
                // 0 never passes.
                return hash / 4294967295d * 100d < Mathf.Clamp(_chance?.Value ?? 25f, 0f, 100f);
            }

            // EveryDays needs the environment and zone systems; without them no raid is special.
            if (EnvMan.instance == null || ZoneSystem.instance == null) return false;

            // Uses the day the raid started, not the current moment, matching the start minute in
            // RaidSpawned.
            var day = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds() - raid.m_time);
            // Without the key, or with an unreadable value, the last day counts as 0, so the first
            // special raid falls on day EveryDays or later.
            var lastDay = ZoneSystem.instance.GetGlobalKey(LastDayKey, out var stored)
                && int.TryParse(stored, out var parsed) ? parsed : 0;
            // With EveryDays 10 and a last day of 10, a raid on day 19 is refused and one on day
            // 20 qualifies; a value below 1 is treated as 1.
            if (day - lastDay < Mathf.Max(1, _everyDays?.Value ?? 10)) return false;

            // The old value is removed first so the key carries only the newest day; it is
            // recorded here, before any boss is spawned.
            ZoneSystem.instance.RemoveGlobalKey(LastDayKey);
            ZoneSystem.instance.SetGlobalKey(LastDayKey + " " + day);
            return true;
        }

        /// <summary>
        /// Spawns one boss of the picked kind beside the raider and makes it a raid boss; returns
        /// null when the boss has no valid network view.
        /// </summary>
        private static Character Spawn(string pick, GameObject raider)
        {
            // Picks a point 4 to 8 m from the raider on the ground plane, then drops it to the
            // solid height there when one is found; otherwise it keeps the raider's height.
            var offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(4f, 8f);
            var position = raider.transform.position + new Vector3(offset.x, 0f, offset.y);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(position, out var height, 1000))
                position.y = height;

            Character boss;
            var chieftain = false;
            if (pick.Equals("Bonecaller", StringComparison.OrdinalIgnoreCase))
            {
                boss = Bonecaller.SpawnAt(position, raider.transform.forward);
            }
            else
            {
                var kind = Chieftains.FindKind(pick);
                boss = kind != null
                    ? Chieftains.SpawnAt(position, kind, -1, true, null, kind.PrefabEntry?.Value ?? kind.Prefab)
                    : null;
                // Marks a spawned chieftain, which keeps its own level at Stars -1 and gets its
                // full health recorded below.
                chieftain = boss != null;
            }

            var view = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return null;

            var zdo = view.GetZDO();
            // Set first, so Is and the factor methods already treat the boss as a raid boss in
            // every step below.
            zdo.Set(ZdoRaidBoss, true);

            var raiderView = raider.GetComponent<ZNetView>();
            var tier = raiderView != null && raiderView.IsValid()
                ? raiderView.GetZDO().GetInt("quaveto_raidTier", 0) : 0;
            // Copies the raider's tier onto the boss when it is above 0.
            if (tier > 0) zdo.Set("quaveto_raidTier", tier);

            // Stars 2 gives level 3, and the cap of 15 gives 16; at -1 the Bonecaller takes the
            // raid's level, while a chieftain keeps the level it spawned with.
            var stars = _stars?.Value ?? 2;
            if (stars >= 0)
                Plugin.SetRolledLevel(boss, Mathf.Min(stars, 15) + 1);
            else if (!chieftain)
                Plugin.SetRolledLevel(boss, Raids.RaidLevel(1));

            // Health is filled only after the level and health setup, so the boss starts at the
            // maximum those produce; a chieftain also stores that value as its full health.
            BiomeSettings.SetupHealth(boss);
            boss.SetHealth(boss.GetMaxHealth());
            if (chieftain) zdo.Set("quaveto_chiefFull", boss.GetMaxHealth());

            // Raid bosses count as event creatures, hunt players, stay through daylight and start
            // alerted.
            if (boss.GetBaseAI() is MonsterAI ai)
            {
                ai.SetEventCreature(true);
                ai.SetHuntPlayer(true);
                ai.SetDespawnInDay(false);
                ai.Alert();
            }

            AbilityFx.Play(position, Quaternion.identity, new[] { "vfx_spawn" });
            return boss;
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class ResetPatch
        {
            /// <summary>
            /// Each Game.Start clears the decided raids, so a new session decides its raids afresh.
            /// </summary>
            private static void Postfix() => Decided.Clear();
        }
    }
}

namespace QUAVETO;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// The chieftain raid: on the chosen difficulty presets, from «FirstDay» and then every
/// «EveryDays» game days, a chieftain of a biome whose boss has been defeated comes out
/// near a player standing in a base. It gets its biome's health, hunts the players and
/// does not despawn by day. On the day it comes no other random event starts.
/// </summary>
internal static class ChieftainRaid
{
    private const string Section = "Raids.Chieftain";

    private static ConfigEntry<string> _presets = null!;
    private static ConfigEntry<int> _firstDay = null!;
    private static ConfigEntry<int> _everyDays = null!;
    private static ConfigEntry<float> _minDistance = null!;
    private static ConfigEntry<float> _maxDistance = null!;

    private static readonly int MarkHash = "quaveto_chiefRaid".GetStableHashCode();

    // A camp: the area of a heat source, a fire or a player base.
    private const EffectArea.Type CampAreas = EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.PlayerBase;

    private const float CampMargin = 5f;
    private const int SpotTries = 40;

    /// <summary>Synced: the game day the last chieftain raid was started.</summary>
    private const string LastDayKey = "quaveto_chiefraid";

    /// <summary>Synced: the game day the chieftain came on; it blocks the other raids that day.</summary>
    private const string CameDayKey = "quaveto_chiefraidday";

    private const string SpawnRpc = "QUAVETO_ChiefRaid";
    private const string DoneRpc = "QUAVETO_ChiefRaidDone";

    /// <summary>The ZDO mark of the raid's chieftain.</summary>
    internal const string ZdoMark = "quaveto_chiefRaid";

    private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef = Shared.FieldRef<Character, ZNetView>("m_nview");

    private static float _nextCheck;
    private static float _pendingUntil; // a spawn request of the server is waiting for its answer

    /// <summary>
    /// The local texts to add once.
    /// RU: Локальные тексты для однократного добавления.
    /// </summary>
    private static readonly (string Key, string En, string Ru)[] Texts =
    {
        ("msg_quaveto_chiefraid", "A chieftain raid: a chieftain comes for your camp!", "Рейд вожаков: вожак идёт на ваш лагерь!")
    };

    /// <summary>
    /// Adds the settings of the mod to the configuration file.
    /// RU: Добавляет настройки мода в файл настроек.
    /// </summary>
    /// <param name="config">The configuration file of the mod. / RU: Файл настроек мода.</param>
    internal static void Bind(ConfigFile config)
    {
        int order = 1;
        _presets = ConfigCategories.BindConfig(config, Section, "Presets", "Unthinkable", "EN: The difficulty presets ([Difficulty] Preset) with chieftain raids, comma separated: Easy, Normal, Hard, Unthinkable; empty = never. From FirstDay, every EveryDays game days one chieftain of a biome whose boss is defeated comes for the camp of a player standing in a base, whatever the biome; the day it comes no other raid starts. It keeps its own numbers with its own biome's health and damage, hunts the players and fights until it dies. RU: Пресеты сложности ([Difficulty] Preset) с рейдом вожаков, через запятую: Easy, Normal, Hard, Unthinkable; пусто — никогда. С дня FirstDay каждые EveryDays игровых дней один вожак биома, чей босс побеждён, идёт на лагерь игрока, стоящего на базе, в каком бы биоме тот ни был; в день его прихода других рейдов нет. Вожак со своими параметрами, здоровьем и уроном своего биома, охотится на игроков и бьётся, пока не погибнет.", true, order++);
        _firstDay = ConfigCategories.BindConfig(config, Section, "FirstDay", 200, "EN: The game day (under the minimap) of the first chieftain raid. RU: Игровой день (под мини-картой) первого рейда вожаков.", true, order++, new AcceptableValueRange<int>(1, 10000));
        _everyDays = ConfigCategories.BindConfig(config, Section, "EveryDays", 10, "EN: Game days from one chieftain raid to the next; with nobody in a base on the day it waits for someone. When there is no place for the chieftain the raid is over and the next one comes this many days later. RU: Игровых дней от одного рейда вожаков до следующего; если в этот день никого нет на базе, он ждёт, пока кто-то придёт. Если вожаку негде появиться, рейд закончен, следующий — через столько же дней.", true, order++, new AcceptableValueRange<int>(1, 1000));
        _minDistance = ConfigCategories.BindConfig(config, Section, "SpawnMinDistance", 40f, "EN: Fewest meters from the player where the chieftain comes out (the game's raiders come at 40-80 m). Never inside the base: not in the area of a workbench or another station, nor of a fire. RU: Наименьшее расстояние от игрока в метрах, где появляется вожак (рейдеры игры приходят в 40–80 м). Никогда внутри базы: не в зоне верстака и других станций и не в зоне огня.", true, order++, new AcceptableValueRange<float>(10f, 150f));
        _maxDistance = ConfigCategories.BindConfig(config, Section, "SpawnMaxDistance", 80f, "EN: Most meters from the player where the chieftain comes out. RU: Наибольшее расстояние от игрока в метрах, где появляется вожак.", true, order++, new AcceptableValueRange<float>(10f, 200f));
        Shared.AddTexts(Texts);
    }

    /// <summary>Is the character the chieftain of the raid. / RU: Является ли персонаж вожаком рейда.</summary>
    internal static bool Is(Character character)
    {
        // Players are never the chieftain; the field reference is used when available,
        // GetComponent otherwise.
        ZNetView? view = character == null || character.IsPlayer() ? null : ViewRef != null ? ViewRef(character) : character.GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.GetZDO().GetBool(MarkHash);
    }

    private static bool OnInPreset()
    {
        string presets = _presets?.Value ?? string.Empty;
        // An empty list, or StarTiers turned off, disables the raid.
        if (string.IsNullOrWhiteSpace(presets) || !StarTiers.Enabled)
        {
            return false;
        }

        string current = StarTiers.PresetName;
        foreach (string preset in presets.Split(','))
        {
            if (string.Equals(preset.Trim(), current, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static int Today => EnvMan.instance != null && ZNet.instance != null
        ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds())
        : 0;

    private static int DayOf(string key)
    {
        // A missing key or unparsable value reads as 0, which callers treat as no day recorded.
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key, out string value) && int.TryParse(value, out int day) ? day : 0;
    }

    private static void SetDay(string key, int day)
    {
        // The day is stored as the value after the key name, which DayOf reads back; the old entry
        // is removed first so only the new day is kept.
        ZoneSystem.instance.RemoveGlobalKey(key);
        ZoneSystem.instance.SetGlobalKey(key + " " + day);
    }

    /// <summary>A spawn request of the server is waiting for its answer. / RU: Запрос сервера на появление вожака ждёт ответа.</summary>
    private static bool Pending => _pendingUntil > Time.time;

    /// <summary>Today the chieftain came, or its spawn is pending. / RU: Сегодня пришёл вожак или его появление ожидается.</summary>
    private static bool RaidDay
    {
        get
        {
            if (!OnInPreset())
            {
                return false;
            }

            int chiefDay = DayOf(CameDayKey);
            return Pending || (chiefDay > 0 && chiefDay == Today);
        }
    }

    /// <summary>The defeated-boss biomes that have their own chieftain. / RU: Биомы с побеждённым боссом, у которых есть свой вожак.</summary>
    private static List<Chieftains.Kind> Eligible()
    {
        List<Chieftains.Kind> list = new List<Chieftains.Kind>();
        for (int i = 0; i < Chieftains.Kinds.Length; i++)
        {
            Chieftains.Kind kind = Chieftains.Kinds[i];
            // Kind i is paired with boss level i + 1, so Chieftains.Kinds must keep the order of
            // the boss levels.
            string? boss = Levels.BossKeyAt(i + 1);
            if (kind.Enabled is { Value: true } && boss != null && ZoneSystem.instance.GetGlobalKey(boss))
            {
                list.Add(kind);
            }
        }

        return list;
    }

    /// <summary>
    /// A random player character standing in a base, or null when there is none.
    /// RU: Случайный персонаж игрока, стоящий на базе, или null, если такого нет.
    /// </summary>
    private static ZDO PlayerInBase()
    {
        List<ZDO> inBase = new List<ZDO>();
        foreach (ZDO character in ZNet.instance.GetAllCharacterZDOS())
        {
            // Only characters whose synced base value is at least 3 count as standing in a base.
            if (character != null && character.GetInt(ZDOVars.s_baseValue) >= 3)
            {
                inBase.Add(character);
            }
        }

        // Null is returned through the non-nullable type; the caller checks it.
        return inBase.Count > 0 ? inBase[UnityEngine.Random.Range(0, inBase.Count)] : null!;
    }

    /// <summary>The chieftain has come: the wait ends and today is the chieftain's day. / RU: Вожак пришёл: ожидание закончено, сегодня день вожака.</summary>
    private static void OnDone(long sender)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
        {
            return;
        }

        _pendingUntil = 0f;
        SetDay(CameDayKey, Today);
    }

    /// <summary>
    /// A place near the player for the chieftain: on solid ground above the water and
    /// outside any camp.
    /// RU: Место рядом с игроком для вожака: на твёрдой земле выше воды и вне лагеря.
    /// </summary>
    private static Vector3? FindSpot(Vector3 player)
    {
        float min = Mathf.Clamp(_minDistance?.Value ?? 40f, 10f, 150f);
        // Max is never below min: with min 60 and max 50 the chieftain always comes at 60 m. The
        // fallbacks apply before the settings are bound.
        float max = Mathf.Max(min, Mathf.Clamp(_maxDistance?.Value ?? 80f, 10f, 200f));

        for (int tries = 0; tries < SpotTries; tries++)
        {
            Vector2 direction = UnityEngine.Random.insideUnitCircle.normalized;
            Vector3 spot = player + new Vector3(direction.x, 0f, direction.y) * UnityEngine.Random.Range(min, max);
            // Spots with no ground or less than 0.5 m above water level are dropped.
            if (!ZoneSystem.instance.GetSolidHeight(spot, out float height, 1000) || height < ZoneSystem.instance.m_waterLevel + 0.5f)
            {
                continue;
            }

            spot.y = height;

            // Points within 5 m of any heat, fire or base area are rejected; after 40 failures
            // there is no spot.
            if (EffectArea.IsPointInsideArea(spot, CampAreas, CampMargin) == null)
            {
                return spot;
            }
        }

        return null;
    }

    /// <summary>
    /// On the chosen player's client: the chieftain comes out near the player, gets its
    /// mark and full health, hunts the players; the server and the players are told.
    /// RU: На клиенте выбранного игрока: вожак появляется рядом с игроком, получает метку
    /// и полное здоровье, охотится на игроков; сервер и игроки оповещены.
    /// </summary>
    private static void OnSpawn(long sender, string key, ZDOID playerId)
    {
        Player? player = Player.m_localPlayer;
        Chieftains.Kind chief = Chieftains.FindKind(key);
        // An unknown kind key or another player's ZDOID makes this peer ignore the request.
        if (player == null || chief == null || player.GetZDOID() != playerId || ZoneSystem.instance == null)
        {
            return;
        }

        Vector3? spot = FindSpot(player.transform.position);
        Character? body = spot.HasValue ? Chieftains.SpawnAt(spot.Value, chief, -1, true, null, chief.PrefabEntry?.Value ?? chief.Prefab, true) : null!;
        ZNetView view = body != null ? body.GetComponent<ZNetView>() : null!;
        // No Done RPC is sent here, so the server's wait lapses after 60 s and no chieftain day is
        // recorded.
        if (view == null || !view.IsValid())
        {
            Shared.Log.LogInfo("QUAVETO: chieftain raid: no place for the " + chief.Key + " chieftain around the camp; waiting for the next raid.");
            return;
        }

        ZDO zdo = view.GetZDO();
        // The same key as MarkHash, which Is reads.
        zdo.Set(ZdoMark, true);
        zdo.Set("quaveto_chiefEnd", 0L);
        zdo.Set("quaveto_biome", (int)chief.Biome);
        // Biome health is set up before filling health, so the chieftain starts at its biome's
        // maximum, and that maximum is what gets recorded.
        BiomeSettings.SetupHealth(body);
        body.SetHealth(body.GetMaxHealth());
        zdo.Set("quaveto_chiefFull", body.GetMaxHealth());

        if (body.GetBaseAI() is MonsterAI ai)
        {
            ai.SetHuntPlayer(true);
            ai.SetDespawnInDay(false);
            ai.Alert();
        }

        // The server records the chieftain's day in OnDone, which blocks other events for the rest
        // of that day.
        ZRoutedRpc.instance?.InvokeRoutedRPC(DoneRpc);
        Player.MessageAllInRange(player.transform.position, 150f, MessageHud.MessageType.Center, "$msg_quaveto_chiefraid");
        Shared.Log.LogInfo("QUAVETO: chieftain raid: the " + chief.Key + " chieftain comes.");
    }

    [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
    private static class TickPatch
    {
        private static void Postfix(RandEventSystem __instance)
        {
            if (Time.time < _nextCheck)
            {
                return;
            }

            // The next check is set before the server test, so every peer runs this body at most
            // once per 30 s.
            _nextCheck = Time.time + 30f;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || Pending || !OnInPreset())
            {
                return;
            }

            int day = Today;
            int since = DayOf(LastDayKey);
            int firstDay = Mathf.Max(1, _firstDay?.Value ?? 200);
            // Example: FirstDay 200, EveryDays 10, last raid on day 200: days 201 to 209 are
            // skipped and day 210 or later may start one. A stored day of 0 means no raid yet.
            // With nobody in a base, this check repeats every 30 s, also on later days.
            if (day < firstDay || (since > 0 && day - since < Mathf.Max(1, _everyDays?.Value ?? 10)) || __instance.GetCurrentRandomEvent() != null)
            {
                return;
            }

            List<Chieftains.Kind> chiefs = Eligible();
            ZDO player = PlayerInBase();
            if (chiefs.Count == 0 || player == null)
            {
                return;
            }

            Chieftains.Kind chief = chiefs[UnityEngine.Random.Range(0, chiefs.Count)];
            // The interval counts from the request, not from a confirmed spawn: if the client
            // finds no spot or never answers, this raid is spent and the next waits the full
            // EveryDays.
            SetDay(LastDayKey, day);
            // For up to 60 s of this session's time, RaidDay holds other random events back while
            // the chosen client answers; OnDone clears it early, and without an answer it simply
            // runs out.
            _pendingUntil = Time.time + 60f;
            long owner = player.GetOwner();
            Shared.Log.LogInfo($"QUAVETO: chieftain raid on day {day}: {chief.Key} for player {player.GetString(ZDOVars.s_playerName, "")}.");
            // Sent to the peer owning the player's ZDO; only the client whose local player has
            // this ZDOID acts on it.
            ZRoutedRpc.instance?.InvokeRoutedRPC(owner != 0 ? owner : 0L, SpawnRpc, chief.Key, player.m_uid);
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
    private static class NoRaidPatch
    {
        /// <summary>On the chieftain's day, or while it is pending, no other random event starts on the server. / RU: В день вожака или пока он ожидается другие случайные события на сервере не начинаются.</summary>
        private static bool Prefix(RandomEvent ev) => ev == null || ZNet.instance == null || !ZNet.instance.IsServer() || !RaidDay;
    }

    [HarmonyPatch(typeof(Game), "Start")]
    private static class RpcPatch
    {
        private static void Postfix()
        {
            // Time.time keeps running across sessions, so a leftover wait from an earlier world
            // could otherwise block events.
            _pendingUntil = 0f;
            ZRoutedRpc.instance?.Register<string, ZDOID>(SpawnRpc, OnSpawn);
            ZRoutedRpc.instance?.Register(DoneRpc, OnDone);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVETO;

/// <summary>
/// Character levels: experience from kills, chopping, mining and cooking. Every level gives a point
/// for the Vegvisir skill tree and for the ranks of the class amulet's abilities.
/// </summary>
internal static class Levels
{
    /// <summary>
    /// Keys in the player's custom data string dictionary; tree and ability ranks are each stored
    /// under one key as comma-separated id:rank pairs (see WritePairs).
    /// </summary>
    internal const string KeyLevel = "quaveto_level";
    internal const string KeyXp = "quaveto_xp";
    internal const string KeyTree = "quaveto_tree";
    internal const string KeyAbilities = "quaveto_abrank";
    /// <summary>
    /// Upper bound of the AbilityMaxLevel setting; a stored ability rank runs one above the level,
    /// since rank 1 means level 0.
    /// </summary>
    internal const int AbilityLevelLimit = 10;
    /// <summary>
    /// Tokens with this prefix are passives; CostOf charges them PassiveCost once instead of per
    /// rank.
    /// </summary>
    private const string PassivePrefix = "quaveto_pa_";
    /// <summary>
    /// Routed RPC carrying an int amount and a creature name to the player who should receive kill
    /// experience; registered by RpcPatch and handled by OnXp.
    /// </summary>
    private const string XpRpc = "QUAVETO_LevelXp";

    private static ConfigEntry<bool>? _enabled;
    private static ConfigEntry<int>? _maxLevel;
    private static ConfigEntry<int>? _xpBase;
    private static ConfigEntry<int>? _xpStep;
    private static ConfigEntry<int>? _startCap;
    private static ConfigEntry<int>? _capPerBoss;
    private static ConfigEntry<string>? _bossKeys;
    private static ConfigEntry<int>? _xpPerStep;
    private static ConfigEntry<int>? _healthStep;
    private static ConfigEntry<int>? _healthCap;
    private static ConfigEntry<int>? _bossXp;
    private static ConfigEntry<float>? _chopXp;
    private static ConfigEntry<float>? _mineXp;
    private static ConfigEntry<float>? _cookXp;
    private static ConfigEntry<bool>? _deathResets;
    private static ConfigEntry<int>? _nightXp;
    private static ConfigEntry<int>? _passiveCost;
    private static ConfigEntry<int>? _abilityMaxLevel;
    private static ConfigEntry<int>? _resetCoins;
    private static ConfigEntry<float>? _takeBackLock;
    /// <summary>
    /// Holds DateTime.UtcNow ticks of the latest point spent; LockLeft measures the refund lock
    /// from this stamp.
    /// </summary>
    private const string KeyLockAt = "quaveto_vegLockAt";
    internal static ConfigEntry<KeyCode>? WindowKey;
    private static ConfigEntry<bool>? _xpMessages;
    private static ConfigEntry<bool>? _xpPopup;
    /// <summary>
    /// The player whose data fills _xp, _level, Ranks and AbilityRanks; Ensure reloads when the
    /// local player is a different object, so one character's values never leak into another's.
    /// </summary>
    private static Player? _for;
    /// <summary>
    /// Experience inside the current level, not a lifetime total; Promote subtracts Need(level) for
    /// each level gained.
    /// </summary>
    private static float _xp;
    private static int _level = 1;
    /// <summary>
    /// Tree node id to rank; only positive ranks are read from or written to custom data.
    /// </summary>
    private static readonly Dictionary<string, int> Ranks = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Ability or passive token to rank. An absent ability reads as rank 1 (level 0) through
    /// AbilityRank, and a passive is open when its entry is above 0.
    /// </summary>
    private static readonly Dictionary<string, int> AbilityRanks = new Dictionary<string, int>(StringComparer.Ordinal);

    internal const int LevelLimit = 10000;

    private static ConfigEntry<float>? _windowSize;
    internal static ConfigEntry<bool>? XpBar;
    internal static ConfigEntry<float>? XpBarWidth;
    internal static ConfigEntry<float>? XpBarY;
    /// <summary>
    /// Marker keys: once present in custom data, the matching one-time migration in Load is skipped
    /// for that character.
    /// </summary>
    private const string KeyRaiseUndeadReset = "quaveto_abrank_2051";
    private const string KeyPackHowlMove = "quaveto_abrank_howl";

    /// <summary>
    /// Clamped again when read, so an unbound entry gives 3; MaxAbilityRank is then 4, and stored
    /// ranks 1 to 4 map to ability levels 0 to 3.
    /// </summary>
    internal static int MaxAbilityLevel => Mathf.Clamp(_abilityMaxLevel?.Value ?? 3, 1, AbilityLevelLimit);
    internal static int MaxAbilityRank => MaxAbilityLevel + 1;
    /// <summary>
    /// Levels count as on until Bind has run.
    /// </summary>
    internal static bool Enabled => _enabled is null || _enabled.Value;
    internal static int MaxLevel => Mathf.Clamp(_maxLevel?.Value ?? 40, 1, LevelLimit);

    internal static void Bind(ConfigFile config)
    {
        // Incremented after each binding, so each entry gets the next ordinal in declaration
        // order.
        var order = 1;
        _enabled = ConfigCategories.BindConfig(config, "Levels", "Enabled", true,
            "EN: When true, characters gain levels (up to MaxLevel) from kills, chopping, mining and cooking, and spend a point per level in the Vegvisir of Skills (key WindowKey) and on the ranks of the class amulet's abilities. Kept on the character. The server value wins. RU: Если true, персонаж получает уровни (до MaxLevel) за убийства, рубку, добычу и готовку и тратит очко за уровень в Вегвизире умений (клавиша WindowKey) и на ранги способностей классового амулета. Хранится в персонаже. Решает сервер.",
            synced: true, order: order++);
        _maxLevel = ConfigCategories.BindConfig(config, "Levels", "MaxLevel", 40,
            "EN: Highest level, any up to 10000. Once every boss of BossKeys is defeated, the cap is lifted up to it. RU: Наивысший уровень, любой до 10000. Когда побеждены все боссы из BossKeys, предел снимается до него.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(1, LevelLimit));
        _xpBase = ConfigCategories.BindConfig(config, "Levels", "XpBase", 1000,
            "EN: Experience from level 1 to 2. RU: Опыт для перехода с 1-го уровня на 2-й.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(1, 1000000));
        _xpStep = ConfigCategories.BindConfig(config, "Levels", "XpStep", 250,
            "EN: How much more every next level costs: level L to L+1 = XpBase + XpStep × (L − 1). RU: На сколько дороже каждый следующий уровень: с L на L+1 = XpBase + XpStep × (L − 1).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 1000000));
        _startCap = ConfigCategories.BindConfig(config, "Levels", "StartCap", 5,
            "EN: Level cap before any boss is defeated. RU: Предел уровня, пока не побеждён ни один босс.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(1, 200));
        _capPerBoss = ConfigCategories.BindConfig(config, "Levels", "CapPerBoss", 5,
            "EN: The cap rises by this for every boss of BossKeys the world has defeated. RU: Предел растёт на столько за каждого побеждённого в мире босса из BossKeys.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 200));
        _bossKeys = ConfigCategories.BindConfig(config, "Levels", "BossKeys", "defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, defeated_fader",
            "EN: World keys of the bosses that raise the cap, comma separated. RU: Мировые ключи боссов, которые поднимают предел, через запятую.",
            synced: true, order: order++);
        // The default reuses AbilityLevelLimit, which is 10.
        _xpPerStep = ConfigCategories.BindConfig(config, "Levels", "XpPerHealthStep", AbilityLevelLimit,
            "EN: Experience for a creature: this much for every HealthStep of its max health, started steps count (1-1000 health = 10, 1001-2000 = 20 …). Every player who hit it gets it. RU: Опыт за существо: столько за каждые HealthStep его макс. здоровья, начатый шаг считается (1-1000 здоровья = 10, 1001-2000 = 20 …). Его получает каждый игрок, который его бил.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 100000));
        _healthStep = ConfigCategories.BindConfig(config, "Levels", "HealthStep", 1000,
            "EN: Health per step of XpPerHealthStep. RU: Здоровье на один шаг XpPerHealthStep.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(1, 1000000));
        _healthCap = ConfigCategories.BindConfig(config, "Levels", "HealthCap", 100000,
            "EN: Health above this gives no more experience (100000 = at most 1000 for a creature). RU: Здоровье выше этого опыта больше не прибавляет (100000 — не больше 1000 за существо).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(1, 100000000));
        _bossXp = ConfigCategories.BindConfig(config, "Levels", "BossXp", 1000,
            "EN: Experience for a boss, for every player who hit it. RU: Опыт за босса каждому игроку, который его бил.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 1000000));
        _chopXp = ConfigCategories.BindConfig(config, "Levels", "ChopXpPerHit", 0.25f,
            "EN: Experience every time the game raises Woodcutting, that is for every hit on a tree or a log (about 20 hits a tree: 5, half a weak creature). RU: Опыт каждый раз, когда игра повышает навык «Рубка деревьев», то есть за каждый удар по дереву или бревну (около 20 ударов на дерево: 5, половина слабого моба).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 1000f));
        _mineXp = ConfigCategories.BindConfig(config, "Levels", "MineXpPerHit", 0.25f,
            "EN: Experience every time the game raises Pickaxes, that is for every hit on rock or ore. RU: Опыт каждый раз, когда игра повышает навык «Кирки», то есть за каждый удар по камню или руде.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 1000f));
        _cookXp = ConfigCategories.BindConfig(config, "Levels", "CookXpPerItem", 5f,
            "EN: Experience for every dish taken off the fire or cooked in the cauldron (the game raises Cooking). RU: Опыт за каждое блюдо, снятое с огня или сваренное в котле (игра повышает «Кулинарию»).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 1000f));
        _deathResets = ConfigCategories.BindConfig(config, "Levels", "DeathResetsXp", true,
            "EN: When true, death empties the experience of the current level; the level and the points stay. RU: Если true, смерть обнуляет опыт текущего уровня; уровень и очки остаются.",
            synced: true, order: order++);
        _nightXp = ConfigCategories.BindConfig(config, "Levels", "NightXpPercent", 200,
            "EN: Experience gained at night, in percent of the day's (200 = twice). RU: Опыт ночью в процентах от дневного (200 — вдвое больше).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 1000));
        _passiveCost = ConfigCategories.BindConfig(config, "Levels", "PassiveCost", 2,
            "EN: Points that open the class amulet's passive ability (it has no ranks). Every amulet keeps its own abilities' levels and passive; of all amulets only the dearest set is taken from the points. With Levels off the passive is always open. RU: Сколько очков стоит открыть пассивное умение классового амулета (рангов у него нет). У каждого амулета свои уровни способностей и пассивка; из очков вычитается только самый дорогой набор. Если уровни выключены, пассивка открыта всегда.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 20));
        _abilityMaxLevel = ConfigCategories.BindConfig(config, "Levels", "AbilityMaxLevel", 3,
            "EN: How many times an amulet ability can be upgraded, a point each (what a level gives: the …PerRank keys of the class sections). RU: Сколько раз можно улучшить способность амулета, по очку за раз (что даёт уровень — ключи …PerRank в секциях классов).",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(1, AbilityLevelLimit));
        _resetCoins = ConfigCategories.BindConfig(config, "Levels", "ResetCoinsPerPoint", 0,
            "EN: Coins the reset of the Vegvisir costs for every spent point; 0 = free, the Vegvisir is paid in time instead (TakeBackLockMinutes). The class talent tree has its own [Talents] ResetCoinsPerPoint. RU: Сколько монет стоит сброс Вегвизира за каждое вложенное очко; 0 — бесплатно, Вегвизир платит временем (TakeBackLockMinutes). У древа талантов класса свой ключ [Talents] ResetCoinsPerPoint.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, LevelLimit));
        _takeBackLock = ConfigCategories.BindConfig(config, "Levels", "TakeBackLockMinutes", 15f,
            "EN: After a point is put into the Vegvisir (a skill, an ability upgrade, a passive), no point can be taken back and the Vegvisir cannot be reset for this many minutes of real time: the build is fixed, a rebuild waits. Points spent beyond the level can always be taken back. 0 = any time. RU: После того как в Вегвизир вложено очко (умение, улучшение способности, пассивка), столько минут реального времени нельзя забрать ни одного очка и сбросить Вегвизир: сборка закреплена, перестройка ждёт. Очки сверх уровня можно забрать всегда. 0 — в любое время.",
            synced: true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 1440f));
        Shared.ForceOnce(_resetCoins, 0, "2.0.67");
        WindowKey = ConfigCategories.BindConfig(config, "Levels", "WindowKey", KeyCode.Y,
            "EN: Key that opens the Vegvisir of Skills. Each player's own setting. RU: Клавиша окна Вегвизира умений. Своя у каждого игрока.",
            synced: false, order: order++);
        _xpMessages = ConfigCategories.BindConfig(config, "Levels", "XpMessages", true,
            "EN: When true, kills show the experience gained in the top left corner. Each player's own setting. RU: Если true, за убийства в левом верхнем углу пишется полученный опыт. Своя у каждого игрока.",
            synced: false, order: order++);
        _xpPopup = ConfigCategories.BindConfig(config, "Levels", "XpPopup", true,
            "EN: When true, the experience gained shows over your head in violet, the way healing shows in green. Each player's own setting. RU: Если true, полученный опыт всплывает над головой фиолетовыми цифрами, как лечение — зелёными. Своя у каждого игрока.",
            synced: false, order: order++);
        _windowSize = ConfigCategories.BindConfig(config, "Levels", "WindowSize", 85f,
            "EN: Height of the Vegvisir window in percent of the screen height (never wider than the screen). Each player's own setting. RU: Высота окна Вегвизира в процентах от высоты экрана (не шире экрана). Своя у каждого игрока.",
            synced: false, order: order++, acceptableValues: new AcceptableValueRange<float>(40f, 100f));
        XpBar = ConfigCategories.BindConfig(config, "Levels", "XpBar", true,
            "EN: When true, an experience bar runs along the top center of the screen. Each player's own setting. RU: Если true, сверху по центру экрана видна полоска опыта. Своя у каждого игрока.",
            synced: false, order: order++);
        XpBarWidth = ConfigCategories.BindConfig(config, "Levels", "XpBarWidth", 640f,
            "EN: Width of the experience bar in HUD units. Each player's own setting. RU: Ширина полоски опыта в единицах HUD. Своя у каждого игрока.",
            synced: false, order: order++, acceptableValues: new AcceptableValueRange<float>(200f, 2000f));
        XpBarY = ConfigCategories.BindConfig(config, "Levels", "XpBarY", 8f,
            "EN: Distance of the experience bar from the top of the screen in HUD units. Each player's own setting. RU: Отступ полоски опыта от верха экрана в единицах HUD. Своя у каждого игрока.",
            synced: false, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 1000f));
    }

    internal static float WindowSize => _windowSize?.Value ?? 85f;

    /// <summary>
    /// Called first by nearly every reader. It returns false and drops the cache when there is no
    /// local player, so the next player seen triggers a fresh Load. The comparison is by object, so
    /// a character switch reloads.
    /// </summary>
    private static bool Ensure()
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            _for = null;
            return false;
        }
        if (player != _for) Load(player);
        return true;
    }

    /// <summary>
    /// Rebuilds the whole cache from custom data. A missing or unparsable level falls back to 1 and
    /// missing experience to 0; a parsed level is raised to at least 1 and experience to at least
    /// 0. The level is not clamped to MaxLevel here; the Level getter applies that when read.
    /// </summary>
    private static void Load(Player player)
    {
        _for = player;
        Ranks.Clear();
        AbilityRanks.Clear();
        var data = player.m_customData;
        // For example, a stored "0" loads as level 1, a stored "12" as 12, and "abc" as 1.
        _level = data is not null && data.TryGetValue(KeyLevel, out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) ? Mathf.Max(1, level) : 1;
        _xp = data is not null && data.TryGetValue(KeyXp, out var xp) && float.TryParse(xp, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? Mathf.Max(0f, value) : 0f;
        ReadPairs(data, KeyTree, Ranks);
        ReadPairs(data, KeyAbilities, AbilityRanks);
        // One-time migration: the ranks of the raise-undead ability are dropped and their points come back.
        if (data is not null && !data.ContainsKey(KeyRaiseUndeadReset))
        {
            // The marker is written before anything is checked, so the migration runs once per
            // character even when no entry is removed. The points come back without further work
            // because Spent is recomputed from AbilityRanks.
            data[KeyRaiseUndeadReset] = "1";
            if (AbilityRanks.Remove("quaveto_ab_raiseundead"))
                data[KeyAbilities] = WritePairs(AbilityRanks);
        }
        // One-time migration: the ranks of call of the pack move onto pack howl, the higher rank wins.
        if (data is not null && !data.ContainsKey(KeyPackHowlMove))
        {
            data[KeyPackHowlMove] = "1";
            // For example, call of the pack at rank 3 and pack howl at rank 2 leave pack howl at
            // 3. A missing pack howl reads 0, so it simply takes the moved rank.
            if (AbilityRanks.TryGetValue("quaveto_ab_callofthepack", out var moved) && AbilityRanks.Remove("quaveto_ab_callofthepack"))
            {
                AbilityRanks.TryGetValue("quaveto_ab_packhowl", out var own);
                AbilityRanks["quaveto_ab_packhowl"] = Mathf.Max(own, moved);
                data[KeyAbilities] = WritePairs(AbilityRanks);
            }
        }
    }

    /// <summary>
    /// Splits on commas and cuts each pair at its first colon. Pairs with no colon, an empty name,
    /// an unparsable number or a rank of 0 or less are skipped; a repeated name keeps the later
    /// rank. For example, "a:2,b:0,:3,c" reads as a=2 only. The result is merged into the target,
    /// which Load clears beforehand.
    /// </summary>
    private static void ReadPairs(Dictionary<string, string>? data, string key, Dictionary<string, int> into)
    {
        if (data is null || !data.TryGetValue(key, out var text) || string.IsNullOrEmpty(text)) return;
        foreach (var pair in text.Split(','))
        {
            var cut = pair.IndexOf(':');
            if (cut > 0 && int.TryParse(pair.Substring(cut + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rank) && rank > 0)
                into[pair.Substring(0, cut).Trim()] = rank;
        }
    }

    /// <summary>
    /// The inverse of ReadPairs, skipping ranks of 0 or less: {a:2, b:0, c:1} becomes "a:2,c:1",
    /// and an empty dictionary becomes an empty string.
    /// </summary>
    private static string WritePairs(Dictionary<string, int> from)
    {
        var builder = new StringBuilder();
        foreach (var pair in from)
        {
            if (pair.Value <= 0) continue;
            if (builder.Length > 0) builder.Append(',');
            builder.Append(pair.Key).Append(':').Append(pair.Value.ToString(CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Writes all four cached values back and marks the window for redraw; it does nothing without
    /// a cached player or custom data. KeyLockAt and the migration markers are written directly,
    /// elsewhere.
    /// </summary>
    private static void Save()
    {
        if (_for == null || _for.m_customData is null) return;
        _for.m_customData[KeyLevel] = _level.ToString(CultureInfo.InvariantCulture);
        // Kept to at most two decimals, so fractional chop and mine experience survives a reload:
        // 12.345 is saved as "12.35".
        _for.m_customData[KeyXp] = _xp.ToString("0.##", CultureInfo.InvariantCulture);
        _for.m_customData[KeyTree] = WritePairs(Ranks);
        _for.m_customData[KeyAbilities] = WritePairs(AbilityRanks);
        LevelWindow.MarkDirty();
    }

    /// <summary>
    /// The stored level can exceed MaxLevel after the setting is lowered; the getter reports the
    /// smaller of the two, so a stored 50 with MaxLevel 40 reads 40. With no player it reads 1.
    /// </summary>
    internal static int Level { get { return Ensure() ? Mathf.Min(_level, MaxLevel) : 1; } }
    internal static float Xp { get { return Ensure() ? _xp : 0f; } }
    /// <summary>
    /// Experience for level to level+1, at least 1; levels below 1 count as 1. With defaults, level
    /// 1 needs 1000 and level 5 needs 1000 + 250 × 4 = 2000.
    /// </summary>
    internal static int Need(int level) => Mathf.Max(1, (_xpBase?.Value ?? 1000) + (_xpStep?.Value ?? 250) * (Mathf.Max(1, level) - 1));

    internal static int BossesDefeated
    {
        get
        {
            // Counts list entries that are set as world global keys. Blank entries are ignored and
            // a key listed twice counts twice. The result is 0 before the zone system exists.
            var zone = ZoneSystem.instance;
            if (zone == null) return 0;
            var count = 0;
            foreach (var key in (_bossKeys?.Value ?? string.Empty).Split(','))
            {
                var trimmed = key.Trim();
                if (trimmed.Length > 0 && zone.GetGlobalKey(trimmed)) count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Uses the same split and blank filter as BossesDefeated, so the two counts line up.
    /// </summary>
    internal static int BossCount { get { return (_bossKeys?.Value ?? string.Empty).Split(',').Count(k => k.Trim().Length > 0); } }

    /// <summary>The world key of the boss with this index in BossKeys, or null.</summary>
    internal static string? BossKeyAt(int index)
    {
        // The index is into the raw split, so a blank entry still takes an index and returns null.
        var keys = (_bossKeys?.Value ?? string.Empty).Split(',');
        var trimmed = index >= 0 && index < keys.Length ? keys[index].Trim() : string.Empty;
        return trimmed.Length > 0 ? trimmed : null;
    }

    internal static int Cap
    {
        get
        {
            // With defaults (7 keys, 2 defeated), the cap is 5 + 5 × 2 = 15, clamped to
            // 1..MaxLevel. When no keys are configured, the cap is StartCap clamped the same way.
            var defeated = BossesDefeated;
            if (defeated < BossCount || BossCount <= 0)
                return Mathf.Clamp((_startCap?.Value ?? 5) + (_capPerBoss?.Value ?? 5) * defeated, 1, MaxLevel);
            // Once every boss has been defeated, the cap is lifted up to MaxLevel.
            return MaxLevel;
        }
    }

    /// <summary>The next boss key to defeat; null when every boss has been defeated already.</summary>
    internal static string? NextBossKey
    {
        get
        {
            // Returns the first listed key that is not yet set, in list order. Before the zone
            // system exists, this is the first non-blank key.
            var zone = ZoneSystem.instance;
            foreach (var key in (_bossKeys?.Value ?? string.Empty).Split(','))
            {
                var trimmed = key.Trim();
                if (trimmed.Length == 0) continue;
                if (zone == null || !zone.GetGlobalKey(trimmed)) return trimmed;
            }
            return null;
        }
    }
    /// <summary>
    /// One point per level, so a level 1 character already has one point.
    /// </summary>
    internal static int Points { get { return Level; } }

    internal static int Spent
    {
        get
        {
            // Each tree rank costs its node's Cost, and ranks of a node that LevelTree does not
            // know cost 1 each; the dearest amulet class is added once. For example, node A at
            // rank 2 with cost 1, node B at rank 1 with cost 3, and amulet classes worth 2 and 4
            // give 2 + 3 + 4 = 9.
            if (!Ensure()) return 0;
            var total = 0;
            foreach (var held in Ranks)
            {
                var node = LevelTree.Find(held.Key);
                total += held.Value * (node?.Cost ?? 1);
            }
            return total + DearestAmulet();
        }
    }

    /// <summary>
    /// An open passive costs PassiveCost. An ability costs its rank minus 1, counting at most
    /// MaxAbilityRank: rank 1 costs 0, rank 3 costs 2, and with the cap at 4 a stored 6 costs 3.
    /// </summary>
    private static int CostOf(string token, int rank)
    {
        if (token.StartsWith(PassivePrefix, StringComparison.Ordinal)) return rank <= 0 ? 0 : PassiveCost;
        return Mathf.Max(0, Mathf.Min(rank, MaxAbilityRank) - 1);
    }

    /// <summary>
    /// Finds which class owns a token by searching each class's passive and ability pool. An
    /// unknown token returns itself, so in DearestAmulet it forms a group of its own.
    /// </summary>
    private static string ClassOf(string token)
    {
        foreach (var clazz in Abilities.Classes)
        {
            if (clazz.Passive is not null && clazz.Passive.Token == token) return clazz.Id;
            foreach (var ability in clazz.Pool) if (ability.Token == token) return clazz.Id;
        }
        return token;
    }

    /// <summary>A class with its talents on spends no Vegvisir points on its ability ranks.</summary>
    private static bool IsTalentClass(string classId)
    {
        foreach (var clazz in Abilities.Classes)
            if (clazz.Id == classId) return ClassTalents.IsOn(clazz);
        // An id that matches no class, such as an unknown token passed back by ClassOf, is priced
        // normally.
        return false;
    }

    /// <summary>What the abilities of one amulet's class cost; a class with its talents on costs nothing here.</summary>
    internal static int AmuletPoints(AbilityClass? c)
    {
        if (c is null || !Ensure()) return 0;
        var spent = 0;
        // Returns 0 for a talent class, matching the entries DearestAmulet leaves out.
        if (ClassTalents.IsOn(c)) return spent;
        foreach (var held in AbilityRanks)
            if (ClassOf(held.Key) == c.Id) spent += CostOf(held.Key, held.Value);
        return spent;
    }

    /// <summary>Every amulet keeps its own ranks, but together they cost only the dearest class's set (optionally with extra points added to one class).</summary>
    private static int DearestAmulet(AbilityClass? adding = null, int extra = 0)
    {
        var perClass = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var held in AbilityRanks)
        {
            var id = ClassOf(held.Key);
            if (IsTalentClass(id)) continue; // a talent class's ranks are not priced here
            perClass.TryGetValue(id, out var spent);
            perClass[id] = spent + CostOf(held.Key, held.Value);
        }
        // The extra amount lets Affords price a planned spend before AbilityRanks changes. For
        // example, with class A at 3, class B at 1 and 1 added to B, B becomes 2 and the dearest
        // stays 3, so upgrades in a cheaper class are free until it overtakes the dearest.
        if (adding is not null)
        {
            perClass.TryGetValue(adding.Id, out var spent);
            perClass[adding.Id] = spent + extra;
        }
        var dearest = 0;
        foreach (var value in perClass.Values) dearest = Mathf.Max(dearest, value);
        return dearest;
    }

    internal static int AmuletsSpent { get { return Ensure() ? DearestAmulet() : 0; } }

    /// <summary>
    /// Recomputes the tree total as Spent does and adds the dearest amulet set including the
    /// planned extra. For example, with 10 points, a tree total of 6 and the dearest class at 3,
    /// adding 1 to that class gives 10, which is still allowed.
    /// </summary>
    private static bool Affords(AbilityClass? c, int extra)
    {
        if (!Ensure()) return false;
        var base_ = 0;
        foreach (var held in Ranks) base_ += held.Value * (LevelTree.Find(held.Key)?.Cost ?? 1);
        return base_ + DearestAmulet(c, extra) <= Points;
    }

    /// <summary>
    /// The rank must stay below MaxAbilityRank, so the highest stored rank is the maximum level
    /// plus 1.
    /// </summary>
    internal static bool CanRaise(Ability? ability) { return ability is not null && AbilityRank(ability.Token) < MaxAbilityRank && Affords(ability.Class, 1); }
    internal static bool CanOpen(PassiveAbility? passive) { return passive is not null && !PassiveOpen(passive) && Affords(PassiveClass(passive), PassiveCost); }

    /// <summary>
    /// Matches by reference. Returns null when the passive belongs to no class, in which case
    /// Affords adds the cost to a null class, which changes no class's total.
    /// </summary>
    private static AbilityClass? PassiveClass(PassiveAbility passive)
    {
        foreach (var clazz in Abilities.Classes) if (ReferenceEquals(clazz.Passive, passive)) return clazz;
        return null;
    }

    /// <summary>
    /// Can be negative, for example after MaxLevel is lowered or the level is set by command;
    /// LockLeft lifts the lock in that state.
    /// </summary>
    internal static int Free { get { return Points - Spent; } }
    /// <summary>
    /// Reads 0 while levels are off, so every tree effect through Value and Has switches off
    /// together.
    /// </summary>
    internal static int Rank(string id) { return Enabled && Ensure() && Ranks.TryGetValue(id, out var rank) ? rank : 0; }

    /// <summary>
    /// The node's per-rank value times held ranks plus gem ranks: Per 2, rank 3 and one gem rank
    /// give 2 × 4 = 8.
    /// </summary>
    internal static float Value(string id)
    {
        var rank = Rank(id);
        if (rank <= 0) return 0f;
        var node = LevelTree.Find(id);
        return node is not null ? node.Per * (rank + BonusRanks(node)) : 0f;
    }

    /// <summary>Gems add ranks to every held ordinary skill node; keystone nodes stay as built.</summary>
    internal static int BonusRanks(TreeNode? node) { return node is not null && !node.Key && Rank(node.Id) > 0 ? Gems.TreeRanks(false) : 0; }
    internal static bool Has(string id) { return Rank(id) > 0; }

    /// <summary>
    /// Clamped to 1..MaxAbilityRank. With levels off, no player or no entry, it is 1, which is
    /// ability level 0.
    /// </summary>
    internal static int AbilityRank(string token)
    {
        return Enabled && Ensure() && AbilityRanks.TryGetValue(token, out var rank) ? Mathf.Clamp(rank, 1, MaxAbilityRank) : 1;
    }

    internal static int AbilityLevel(string token) { return AbilityRank(token) - 1; }

    /// <summary>
    /// Whole values print with no decimals and others with one, using a decimal comma in Russian: 2
    /// gives "2", and 1.5 gives "1.5" or "1,5".
    /// </summary>
    internal static string Num(float value)
    {
        var text = Mathf.Approximately(value, Mathf.Round(value))
            ? Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture)
            : value.ToString("0.#", CultureInfo.InvariantCulture);
        return Shared.IsRussian() ? text.Replace('.', ',') : text;
    }

    internal static int PassiveCost { get { return Mathf.Max(0, _passiveCost?.Value ?? 2); } }

    /// <summary>
    /// With levels off or no local player every passive counts as open; otherwise its entry must be
    /// above 0.
    /// </summary>
    internal static bool PassiveOpen(PassiveAbility? passive)
    {
        return passive is not null && (!Enabled || !Ensure() || (AbilityRanks.TryGetValue(passive.Token, out var level) && level > 0));
    }

    /// <summary>
    /// Stores rank 1 and restarts the refund lock through Fix before saving, so the stamp is in
    /// place when the change is saved.
    /// </summary>
    internal static bool OpenPassive(PassiveAbility? passive)
    {
        if (!Enabled || !Ensure() || passive is null || !CanOpen(passive)) return false;
        AbilityRanks[passive.Token] = 1;
        Fix();
        Save();
        return true;
    }

    /// <summary>
    /// Refused while the lock runs. Removing the entry returns PassiveCost as soon as Spent is
    /// recomputed; no Fix is called, because a refund does not restart the lock.
    /// </summary>
    internal static bool ClosePassive(PassiveAbility? passive)
    {
        if (!Enabled || !Ensure() || passive is null || LockLeft > 0f || !AbilityRanks.Remove(passive.Token)) return false;
        Save();
        return true;
    }

    /// <summary>
    /// The reason for the first check that fails in CanAdd, in the order those checks run.
    /// </summary>
    internal enum Refusal { None, Max, Previous, Level, Points }

    /// <summary>
    /// The checks run in order: the node's maximum rank, a held prerequisite, the capped Level
    /// against the node's required level, and then free points against the node's cost.
    /// </summary>
    internal static Refusal CanAdd(TreeNode node)
    {
        if (Rank(node.Id) >= node.Max) return Refusal.Max;
        if (node.Prev is not null && Rank(node.Prev) <= 0) return Refusal.Previous;
        if (Level < node.Req) return Refusal.Level;
        if (Free < node.Cost) return Refusal.Points;
        return Refusal.None;
    }

    /// <summary>
    /// Any rank above 1 can drop one. The last rank cannot be removed while any node naming this
    /// one as its Prev still holds a rank, which keeps prerequisite chains intact.
    /// </summary>
    internal static bool CanRemove(TreeNode node)
    {
        var rank = Rank(node.Id);
        if (rank <= 0) return false;
        return rank > 1 || !LevelTree.Nodes.Any(n => n.Prev == node.Id && Rank(n.Id) > 0);
    }

    /// <summary>
    /// Every successful spend calls Fix, which restarts the refund lock timer.
    /// </summary>
    internal static bool Add(TreeNode node)
    {
        if (!Enabled || !Ensure() || CanAdd(node) != Refusal.None) return false;
        Ranks[node.Id] = Rank(node.Id) + 1;
        Fix();
        Save();
        return true;
    }

    /// <summary>
    /// Refused while locked. An entry that reaches 0 is removed, so the dictionary holds only held
    /// nodes.
    /// </summary>
    internal static bool Remove(TreeNode node)
    {
        if (!Enabled || !Ensure() || !CanRemove(node) || LockLeft > 0f) return false;
        Ranks[node.Id] = Rank(node.Id) - 1;
        if (Ranks[node.Id] <= 0) Ranks.Remove(node.Id);
        Save();
        return true;
    }

    /// <summary>
    /// ability is not null here, because CanRaise rejects null.
    /// </summary>
    internal static bool RaiseAbility(Ability? ability)
    {
        if (!Enabled || !Ensure() || !CanRaise(ability)) return false;
        AbilityRanks[ability!.Token] = AbilityRank(ability.Token) + 1;
        Fix();
        Save();
        return true;
    }

    /// <summary>
    /// Rank 1 is the floor. Lowering is refused while the lock runs and does not restart it.
    /// </summary>
    internal static bool LowerAbility(Ability? ability)
    {
        if (!Enabled || !Ensure() || ability is null || AbilityRank(ability.Token) <= 1 || LockLeft > 0f) return false;
        AbilityRanks[ability.Token] = AbilityRank(ability.Token) - 1;
        Save();
        return true;
    }

    /// <summary>Coins the Vegvisir's reset costs for every point spent.</summary>
    internal static int ResetCoinsPerPoint { get { return Mathf.Max(0, _resetCoins?.Value ?? 0); } }

    /// <summary>Seconds of real time left before points can be taken back; the timer starts when a point goes in. Nothing is locked while more points are spent than the level gives.</summary>
    internal static float LockLeft
    {
        get
        {
            var minutes = Mathf.Max(0f, _takeBackLock?.Value ?? 15f);
            // Zero minutes, levels off, no custom data or more points spent than owned all give 0,
            // as does a missing or unparsable stamp.
            if (minutes <= 0f || !Enabled || !Ensure() || _for!.m_customData is null || Spent > Points) return 0f;
            if (!_for.m_customData.TryGetValue(KeyLockAt, out var text) || !long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks)) return 0f;
            // Ticks are 100 ns, so dividing by 10,000,000 gives seconds, and a stamp in the future
            // counts as 0 elapsed. With 15 minutes and a stamp 200 s old, 900 − 200 = 700 s
            // remain.
            var away = Math.Max(0, (DateTime.UtcNow.Ticks - ticks) / 10000000.0);
            return Mathf.Max(0f, (float)(minutes * 60 - away));
        }
    }

    /// <summary>The lock message for the notification line, null when nothing is locked.</summary>
    internal static string? LockMessage()
    {
        var seconds = LockLeft;
        if (seconds <= 0f) return null;
        // Rounded up to whole seconds and shown as minutes:seconds; 700.2 s becomes 701, shown as
        // "11:41".
        var total = Mathf.CeilToInt(seconds);
        var text = (total / 60).ToString(CultureInfo.InvariantCulture) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
        return string.Format(L("The build is fixed: points can be taken back in {0}.", "Сборка закреплена: забрать очки можно через {0}."), text);
    }

    /// <summary>
    /// Writes the current UTC ticks straight into custom data. Save does not touch this key, so the
    /// stamp persists whether or not Save follows.
    /// </summary>
    private static void Fix()
    {
        if (_for is { m_customData: not null })
            _for.m_customData[KeyLockAt] = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Refuses when nothing is spent, while the lock runs, or when the player carries fewer coins
    /// than the price. Otherwise it takes the coins and clears both rank sets; the level and
    /// experience are kept. For example, 12 spent points at 5 coins each cost 60, and a price of 0
    /// takes no coins.
    /// </summary>
    internal static bool ResetPoints(out string message)
    {
        // Read before Ensure; Spent itself returns 0 without a player, which leads to the
        // nothing-to-reset branch.
        var before = Spent;
        if (!Ensure() || before <= 0)
        {
            message = L("Nothing to reset: no points are spent.", "Сбрасывать нечего: очки не вложены.");
            return false;
        }
        var locked = LockMessage();
        if (locked is not null) { message = locked; return false; }
        var cost = before * ResetCoinsPerPoint;
        var inventory = _for!.GetInventory();
        var carried = inventory?.CountItems("$item_coins") ?? 0;
        if (carried < cost)
        {
            message = string.Format(L("Not enough coins: the reset costs {0}, you carry {1}.", "Не хватает монет: сброс стоит {0}, у вас {1}."), cost, carried);
            return false;
        }
        if (cost > 0) inventory!.RemoveItem("$item_coins", cost);
        Ranks.Clear();
        AbilityRanks.Clear();
        Save();
        message = cost > 0
            ? string.Format(L("The Vegvisir is reset for {0} coins, {1} points are back.", "Вегвизир сброшен за {0} монет, {1} очков вернулись."), cost, before)
            : string.Format(L("The Vegvisir is reset, {0} points are back.", "Вегвизир сброшен, {0} очков вернулись."), before);
        return true;
    }

    internal static void Gain(float amount, string? what, bool night = true)
    {
        // Dead players, levels off and amounts of 0 or less gain nothing.
        if (!Enabled || amount <= 0f || !Ensure() || _for!.IsDead()) return;
        // The night multiplier applies only when night is true; at the default 200, 10 experience
        // at night becomes 20, and with a factor of 1 from the event code it stays 20.
        if (night && EnvMan.IsNight()) amount *= Mathf.Max(0, _nightXp?.Value ?? 200) / 100f;
        amount *= OdinEvents.XpFactor(_for);
        // At MaxLevel nothing is added. Below it, experience is added even at the cap, and Promote
        // trims the surplus.
        if (amount <= 0f || _level >= MaxLevel) return;
        var before = _level;
        _xp += amount;
        // Shows the amount after all multipliers are applied.
        Popup(amount);
        Promote();
        if (!string.IsNullOrEmpty(what))
        {
            if (_xpMessages is null || _xpMessages.Value)
                _for.Message(MessageHud.MessageType.TopLeft, "+" + Mathf.RoundToInt(amount).ToString(CultureInfo.InvariantCulture) + " " + L("XP", "опыта") + ": " + Localize(what!));
        }
        // When a level was gained, Promote has already saved, so only the no-level case saves
        // here.
        if (_level == before) Save();
    }

    /// <summary>
    /// Looked up once by name; when the method is not found, Popup does nothing.
    /// </summary>
    private static readonly MethodInfo? AddWorldText = AccessTools.Method(typeof(DamageText), "AddInworldText");
    private static readonly FieldInfo? WorldTextsField = AccessTools.Field(typeof(DamageText), "m_worldTexts");
    private static readonly Color XpColor = new Color(0.72f, 0.45f, 1f);
    /// <summary>
    /// Popup entries still on screen, whose positions XpRisePatch shifts each frame.
    /// </summary>
    private static readonly List<object> Rising = new List<object>();

    /// <summary>The violet number over the hero's head, the way healing shows in green; the same engine call DamageText uses itself.</summary>
    private static void Popup(float amount)
    {
        if ((_xpPopup is not null && !_xpPopup.Value) || DamageText.instance == null || AddWorldText is null || _for == null) return;
        try
        {
            // Placed 0.4 above the head; without a main camera the distance passed is 2.
            var point = _for.GetHeadPoint() + Vector3.up * 0.4f;
            var distance = Utils.GetMainCamera() != null ? Vector3.Distance(Utils.GetMainCamera().transform.position, point) : 2f;
            // Uses the heal text type. Amounts of 10 or more show as whole numbers and smaller
            // ones with one decimal, so 0.5 shows as "0.5 XP" or "0,5 опыта".
            AddWorldText.Invoke(DamageText.instance, new object[] { DamageText.TextType.Heal, point, distance,
                (amount >= 10f ? Mathf.RoundToInt(amount).ToString(CultureInfo.InvariantCulture) : amount.ToString("0.#", Shared.IsRussian() ? CultureInfo.GetCultureInfo("ru-RU") : CultureInfo.InvariantCulture)) + " " + L("XP", "опыта"), true });
            var texts = WorldTextsField?.GetValue(DamageText.instance) as System.Collections.IList;
            // The entry just added is taken to be the last one in the list.
            var entry = texts is { Count: > 0 } ? texts[texts.Count - 1] : null;
            if (entry is null) return;
            // The field handles are resolved from the entry's runtime type on first use and then
            // reused for each later entry.
            if (_textField is null)
            {
                _textField = AccessTools.Field(entry.GetType(), "m_textField");
                _textDuration = AccessTools.Field(entry.GetType(), "m_duration");
                _textPosition = AccessTools.Field(entry.GetType(), "m_worldPos");
            }
            if (_textField?.GetValue(entry) is TMP_Text label) label.color = XpColor;
            // The entry stays XpSeconds (3 s) instead of its own duration.
            _textDuration?.SetValue(entry, XpSeconds);
            Rising.Add(entry);
        }
        catch (Exception ex)
        {
            // The warning is logged once per session; later failures are silent.
            if (!_popupWarned) { _popupWarned = true; Shared.Log.LogWarning("QUAVETO: the experience number could not be shown: " + ex.Message); }
        }
    }

    private static bool _popupWarned;
    private const float XpSeconds = 3f;
    /// <summary>
    /// Units per second moved in XpRisePatch: 1.5 units over the 3 s life of an entry.
    /// </summary>
    private const float XpRise = 0.5f;
    private static FieldInfo? _textField;
    private static FieldInfo? _textDuration;
    private static FieldInfo? _textPosition;

    /// <summary>
    /// Gains levels while below MaxLevel and Cap with enough experience. With defaults, cap 5,
    /// level 1 and 2600 experience: 1000 is paid to reach level 2 (1600 left), then 1250 to reach
    /// level 3 (350 left), and 1500 is not reached.
    /// </summary>
    private static void Promote()
    {
        var cap = Cap;
        var rose = 0;
        while (_level < MaxLevel && _level < cap && _xp >= Need(_level))
        {
            _xp -= Need(_level);
            _level++;
            rose++;
        }
        // At the maximum level experience is dropped; at the cap at most one level's worth is kept.
        if (_level >= MaxLevel) _xp = 0f;
        else if (_level >= cap) _xp = Mathf.Min(_xp, Need(_level));
        // The message, effect and save happen only when at least one level was gained.
        if (rose <= 0) return;
        Save();
        _for!.Message(MessageHud.MessageType.Center, string.Format(L("Level {0}! Points to spend: {1} ({2})", "Уровень {0}! Свободных очков: {1} ({2})"), _level, Free, WindowKey?.Value.ToString() ?? "Y"));
        _for.m_skillLevelupEffects?.Create(_for.GetHeadPoint(), _for.transform.rotation, _for.transform);
    }

    private static float _nextCapCheck;

    internal static void Tick()
    {
        if (!Enabled || Time.time < _nextCapCheck || !Ensure()) return;
        // Checks at most every 2 seconds of game time.
        _nextCapCheck = Time.time + 2f;
        // Experience kept at the cap comes through as soon as the cap is lifted.
        if (_level < MaxLevel && _xp >= Need(_level) && _level < Cap) Promote();
    }

    internal static int MobXp(Character character)
    {
        // Health is capped, then counted in started steps of at least 1. With defaults, 1500
        // health gives ceil(1.5) = 2 steps, so 20; 0 health gives 1 step, so 10; any health of
        // 100000 or more gives 100 steps, so 1000.
        var health = Mathf.Min(character.GetMaxHealth(), _healthCap?.Value ?? 100000);
        return Mathf.Max(1, Mathf.CeilToInt(health / Mathf.Max(1, _healthStep?.Value ?? 1000))) * (_xpPerStep?.Value ?? 10);
    }

    private static void Killed(Character? character)
    {
        // Players, tamed creatures and calls made before networking exists are ignored.
        if (!Enabled || character == null || character.IsPlayer() || character.IsTamed() || ZNet.instance == null) return;
        var view = character.GetComponent<ZNetView>();
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        // Only the owner of the creature's network object pays, so one kill is paid once. Bosses
        // with a summoner mark and necro copies pay nothing.
        if (zdo is null || !view!.IsOwner() || !string.IsNullOrEmpty(zdo.GetString("quaveto_bossSummoner", ""))
            || AffixSuffixes.IsNecroCopy(character)) return;
        // A boss with no defeat key is priced like a normal creature by health.
        var amount = Plugin.IsBoss(character) ? (string.IsNullOrEmpty(character.m_defeatSetGlobalKey) ? MobXp(character) : _bossXp?.Value ?? 1000) : MobXp(character);
        if (amount <= 0) return;
        foreach (var player in ZNet.instance.GetPlayerList())
        {
            // Attackers are recorded as bools keyed by s_attackers plus the player's name; players
            // without a character are skipped.
            if (player.m_characterID.IsNone() || !zdo.GetBool(ZDOVars.s_attackers + player.m_name)) continue;
            // The local player gains directly; every other attacker gets the amount by routed RPC
            // to their user id.
            if (player.m_characterID == ZNet.instance.LocalPlayerCharacterID) { Gain(amount, character.m_name); ClassTalents.OnKill(); }
            else ZRoutedRpc.instance?.InvokeRoutedRPC(player.m_characterID.UserID, XpRpc, amount, character.m_name ?? string.Empty);
        }
    }

    /// <summary>
    /// The receiving side of the kill RPC. Gain's night multiplier applies here on the receiver,
    /// and the kill is also passed to ClassTalents.
    /// </summary>
    private static void OnXp(long sender, int amount, string what) { Gain(amount, what); ClassTalents.OnKill(); }

    [HarmonyPatch(typeof(DamageText), "LateUpdate")]
    private static class XpRisePatch
    {
        private static void Postfix(DamageText __instance)
        {
            // Runs after DamageText's own update. Entries no longer in its list are dropped; the
            // loop goes backwards, so removing an entry does not skip the next one.
            if (Rising.Count == 0 || _textPosition is null) return;
            var texts = WorldTextsField?.GetValue(__instance) as System.Collections.IList;
            for (var index = Rising.Count - 1; index >= 0; index--)
            {
                var entry = Rising[index];
                if (texts is null || !texts.Contains(entry)) { Rising.RemoveAt(index); continue; }
                var position = (Vector3)_textPosition.GetValue(entry)!;
                // Moves the stored world position's y by deltaTime × XpRise, negated, each frame.
                position.y -= Time.deltaTime * XpRise;
                _textPosition.SetValue(entry, position);
            }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    private static class RpcPatch { private static void Postfix() => ZRoutedRpc.instance?.Register<int, string>(XpRpc, OnXp); }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class KillPatch
    {
        private static void Prefix(Character __instance)
        {
            // Runs before death processing; failures are logged, so they do not stop the death
            // itself.
            try { Killed(__instance); } catch (Exception ex) { Shared.Log.LogWarning("QUAVETO: kill experience failed: " + ex.Message); }
        }
    }

    /// <summary>Chopping, mining and cooking give experience whenever the game raises Woodcutting, Pickaxes or Cooking for the local player.</summary>
    [HarmonyPatch(typeof(Player), "RaiseSkill")]
    private static class SkillPatch
    {
        private static void Postfix(Player __instance, Skills.SkillType skill, float value)
        {
            // Only the local player's own skill raises count.
            if (__instance != Player.m_localPlayer || !Enabled) return;
            switch (skill)
            {
                case Skills.SkillType.WoodCutting: Gain(_chopXp?.Value ?? 0.25f, null); break;
                case Skills.SkillType.Pickaxes: Gain(_mineXp?.Value ?? 0.25f, null); break;
                // Cooking pays per unit of the rounded raise value, at least 1: a value of 2.6
                // rounds to 3, giving 15 experience at the default. No name is passed, so no
                // top-left message appears.
                case Skills.SkillType.Cooking: Gain((_cookXp?.Value ?? 5f) * Mathf.Max(1f, Mathf.Round(value)), null); break;
            }
        }
    }

    /// <summary>Appends the tree and ability ranks to the first section of the Active effects dialog.</summary>
    [HarmonyPatch(typeof(TextsDialog), "AddActiveEffects")]
    private static class ActiveEffectsPatch
    {
        /// <summary>
        /// Resolved once for the class.
        /// </summary>
        private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> TextsRef = Shared.FieldRef<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");

        private static void Postfix(TextsDialog __instance)
        {
            try
            {
                var sections = TextsRef?.Invoke(__instance);
                // Describe runs only when there is at least one section. Its text follows the
                // first section's text after a blank line, or replaces it when that is empty.
                var text = sections is { Count: > 0 } ? Describe() : string.Empty;
                if (text.Length == 0) return;
                var section = sections![0];
                section.m_text = string.IsNullOrEmpty(section.m_text) ? text : section.m_text.TrimEnd() + "\n\n" + text;
            }
            catch (Exception ex) { Shared.Log.LogWarning("QUAVETO: tree effects in Active effects failed: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static class DeathPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the experience of the current level is cleared; the level and points stay. It
            // is skipped when experience is already 0, so no message appears then.
            if (__instance != Player.m_localPlayer || !Enabled || (_deathResets is not null && !_deathResets.Value) || !Ensure() || _xp <= 0f) return;
            _xp = 0f;
            Save();
            __instance.Message(MessageHud.MessageType.TopLeft, L("The experience of this level is lost", "Опыт этого уровня потерян"));
        }
    }

    internal static void RegisterCommands()
    {
        var xpCommand = new Terminal.ConsoleCommand("g3a3xp", "[QUAVETO] g3a3xp <amount>: gives level experience", args =>
        {
            if (args.Length < 2 || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount) || amount <= 0) return "usage: g3a3xp <amount>";
            // Skips the night multiplier but still goes through the event factor, the cap and
            // MaxLevel.
            Gain(amount, null, night: false);
            return true;
        });
        var levelCommand = new Terminal.ConsoleCommand("g3a3level", "[QUAVETO] g3a3level <level>: sets the character level (past the cap)", args =>
        {
            if (args.Length < 2 || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) || !Ensure()) return "usage: g3a3level <level>";
            // Sets the level directly, clamped to MaxLevel only, so the boss cap is bypassed.
            // Experience is cleared, and spent points are kept, so Free can go negative.
            _level = Mathf.Clamp(level, 1, MaxLevel);
            _xp = 0f;
            Save();
            return true;
        });
    }

    internal static string L(string en, string ru)
    {
        // Picks the Russian text when Shared reports Russian, otherwise the English text.
        return Shared.IsRussian() ? ru : en;
    }

    internal static string Localize(string text)
    {
        // Returns the text unchanged until a localization instance exists.
        return Localization.instance is not null ? Localization.instance.Localize(text) : text;
    }

    /// <summary>The tree block of the Active effects dialog, built from LevelTree and the worn amulet's abilities.</summary>
    internal static string Describe()
    {
        if (!Enabled || !Ensure()) return string.Empty;
        var builder = new StringBuilder();
        foreach (var node in LevelTree.Nodes)
        {
            var rank = Rank(node.Id);
            if (rank <= 0) continue;
            builder.Append("<color=orange>").Append(node.Name).Append("</color>");
            // Keystone nodes show their effect with no rank line.
            if (!node.Key) builder.Append(" <color=#a99c86>").Append(string.Format(L("rank {0} of {1}", "ранг {0} из {1}"), rank, node.Max)).Append("</color>");
            builder.Append('\n').Append(node.Effect(rank)).Append("\n\n");
        }
        var player = _for;
        var worn = player != null && Abilities.Enabled ? Abilities.Equipped(player, out _) : null;
        if (worn is not null)
        {
            if (worn.Passive is { On: true } && PassiveOpen(worn.Passive))
                builder.Append("<color=orange>").Append(Localize(worn.Passive.Name)).Append("</color> <color=#a99c86>").Append(L("passive", "пассивное умение")).Append("</color>\n").Append(Localize(worn.Passive.Summary)).Append("\n\n");
            // Only unlocked abilities, in pool order; those at level 0 are left out.
            for (var index = 0; index < worn.Unlocked && index < worn.Pool.Count; index++)
            {
                var ability = worn.Pool[index];
                var level = AbilityLevel(ability.Token);
                if (level <= 0) continue;
                builder.Append("<color=orange>").Append(Localize(ability.Name)).Append("</color> <color=#a99c86>").Append(string.Format(L("level {0} of {1}", "уровень {0} из {1}"), level, MaxAbilityLevel)).Append("</color>\n").Append(ability.UpgradeText(level)).Append("\n\n");
            }
        }
        // Empty when nothing is held, so ActiveEffectsPatch adds nothing. The header shows the
        // capped Level.
        return builder.Length == 0 ? string.Empty : "<color=yellow>" + string.Format(L("Vegvisir of Skills · level {0}", "Вегвизир умений · уровень {0}"), Level) + "</color>\n" + builder;
    }
}

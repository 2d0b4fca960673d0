/*
 * Scales creature health and damage by how many players are on the server, using five config
 * entries that Bind creates. Factor applies the rule to one Character and leaves players and tamed
 * creatures at 1. It also leaves bosses at 1 when the Bosses switch is off. FactorFor applies the
 * same rule to a bare player count and two flags. When the feature is off, not yet bound, or below
 * the minimum count, the multiplier is 1; otherwise it is 1 + percent / 100 × players.
 */
namespace QUAVETO;

using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>The mobs hit harder while several players are on the server.</summary>
internal static class Multiplayer
{
    /// <summary>
    /// These stay null until Bind runs, and each reader checks _enabled for null first, so before
    /// binding every factor is 1.
    /// </summary>
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<int> _minPlayers = null!;
    private static ConfigEntry<float> _health = null!;
    private static ConfigEntry<float> _damage = null!;
    private static ConfigEntry<bool> _bosses = null!;

    internal static void Bind(ConfigFile config)
    {
        _enabled = ConfigCategories.BindConfig(config, "Multiplayer", "Enabled", true,
            "EN: When true, creatures get more health and damage while MinPlayers or more players are on the server: the percents below for every player online (2 players at 5% = +10%, 4 players = +20%). Players and tamed creatures stay as they are. Health applies to creatures as they appear, damage at once. False = only the game's own scaling by players nearby. The server value wins. " +
            "RU: Если true, у мобов больше здоровья и урона, пока на сервере MinPlayers игроков или больше: проценты ниже за каждого игрока онлайн (2 игрока по 5% = +10%, 4 игрока = +20%). Игроки и прирученные не меняются. Здоровье — у мобов, которые появляются, урон — сразу. False — только ванильное усиление по игрокам рядом. Решает сервер.",
            true, 1);
        _minPlayers = ConfigCategories.BindConfig(config, "Multiplayer", "MinPlayers", 2,
            "EN: Players online from which creatures grow. 2 = as soon as a second player joins. RU: Со скольких игроков онлайн мобы усиливаются. 2 — как только заходит второй игрок.", true, 2, new AcceptableValueRange<int>(1, 64));
        _health = ConfigCategories.BindConfig(config, "Multiplayer", "HealthPercentPerPlayer", 5f,
            "EN: Percent more creature health for every player online. RU: На сколько процентов больше здоровья у мобов за каждого игрока онлайн.", true, 3, new AcceptableValueRange<float>(0f, 100f));
        _damage = ConfigCategories.BindConfig(config, "Multiplayer", "DamagePercentPerPlayer", 5f,
            "EN: Percent more creature damage for every player online. RU: На сколько процентов больше урона у мобов за каждого игрока онлайн.", true, 4, new AcceptableValueRange<float>(0f, 100f));
        _bosses = ConfigCategories.BindConfig(config, "Multiplayer", "Bosses", true,
            "EN: When true, bosses grow too. RU: Если true, усиливаются и боссы.", true, 5);
    }

    /// <summary>
    /// Returns 1 for anything the rule skips; otherwise it scales linearly with the whole server
    /// count, e.g. 3 players at 5% gives 1 + 0.05 × 3 = 1.15.
    /// </summary>
    private static float Factor(Character character, ConfigEntry<float> percent)
    {
        // && binds tighter than ||, so the last term means "bosses switch off and this is a boss";
        // an unbound Bosses entry counts as on.
        if (_enabled == null || !_enabled.Value || character == null || character.IsPlayer() || character.IsTamed()
            || ZNet.instance == null || (_bosses?.Value ?? true) == false && character.IsBoss())
        {
            return 1f;
        }
        int players = ZNet.instance.GetNrOfPlayers();
        // MinPlayers is clamped to at least 1 and falls back to 2 if unbound.
        if (players < Mathf.Max(1, _minPlayers?.Value ?? 2))
        {
            return 1f;
        }
        // A negative percent is clamped to 0, so the result never drops below 1.
        return 1f + Mathf.Max(0f, percent?.Value ?? 5f) / 100f * players;
    }

    /// <summary>
    /// Same rule as Factor, reading the health percent.
    /// </summary>
    internal static float HealthFactor(Character character) => Factor(character, _health);

    /// <summary>The multiplier the rule gives for the given number of players and flags.</summary>
    internal static float FactorFor(int players, bool health, bool boss)
    {
        // With no Character there is no player or tamed check here; the caller states whether the
        // target is a boss.
        if (_enabled == null || !_enabled.Value || players < Mathf.Max(1, _minPlayers?.Value ?? 2)
            || boss && !(_bosses?.Value ?? true))
        {
            return 1f;
        }
        // The health flag picks between the two percent entries; the arithmetic below matches
        // Factor's.
        ConfigEntry<float> percent = health ? _health : _damage;
        return 1f + Mathf.Max(0f, percent?.Value ?? 5f) / 100f * players;
    }

    /// <summary>
    /// Same rule as Factor, reading the damage percent.
    /// </summary>
    internal static float DamageFactor(Character character) => Factor(character, _damage);
}

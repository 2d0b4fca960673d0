/*
 * Harmony prefix on MonsterAI.UpdateAI that widens an untamed creature's view and hearing ranges
 * at night inside the configured biomes. Within TrailMeters of a player it is already targeting,
 * the creature also keeps that player as freshly sensed. Each MonsterAI gets a State in a weak
 * table holding its original ranges, so the boost is always applied to those values and undone
 * when the condition ends. The night-and-biome test reruns only every 2–3 seconds per creature,
 * while the trail reset runs on every UpdateAI call while the boost is on. Mask parses the biome
 * list lazily and caches it.
 */
namespace QUAVETO;

using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>At night the mobs of the far biomes see, hear and keep a found player longer.</summary>
internal static class NightHunt
{
    private const string Section = "NightHunt";

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<string> _biomes = null!;
    private static ConfigEntry<float> _view = null!;
    private static ConfigEntry<float> _trail = null!;

    internal static void Bind(ConfigFile config)
    {
        int order = 1;
        _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
            "EN: When true, at night the creatures of the outer biomes (Biomes) see and hear farther and keep hunting a player they found. The server value wins. " +
            "RU: Если true, ночью мобы дальних биомов (Biomes) видят и слышат дальше и не бросают найденного игрока. Решает сервер.", true, order++);
        _biomes = ConfigCategories.BindConfig(config, Section, "Biomes", "Mistlands, AshLands, DeepNorth",
            "EN: Biomes where it works, comma separated: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean. RU: Биомы, где это действует, через запятую: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean.", true, order++);
        _view = ConfigCategories.BindConfig(config, Section, "ViewPercent", 30f,
            "EN: Percent farther the creatures see and hear at night there. RU: На сколько процентов дальше мобы там видят и слышат ночью.", true, order++, new AcceptableValueRange<float>(0f, 300f));
        _trail = ConfigCategories.BindConfig(config, Section, "TrailMeters", 60f,
            "EN: A creature hunting a player at night there does not lose his trail while he is within this many meters; 0 = it loses it as in the game. RU: Моб, преследующий игрока ночью там, не теряет его след, пока тот ближе этого числа метров; 0 — теряет, как в игре.", true, order++, new AcceptableValueRange<float>(0f, 300f));
    }

    /// <summary>
    /// False until Bind runs.
    /// </summary>
    private static bool Enabled => _enabled != null && _enabled.Value;

    /// <summary>
    /// Mask reparses only when the config text differs from this cached copy.
    /// </summary>
    private static string? _biomesParsed;
    private static Heightmap.Biome _mask;

    private static Heightmap.Biome Mask
    {
        get
        {
            string text = _biomes?.Value ?? string.Empty;
            if (text != _biomesParsed)
            {
                _biomesParsed = text;
                _mask = 0;
                foreach (string name in text.Split(','))
                {
                    // Names are trimmed and matched ignoring case; unknown names are skipped, so
                    // an empty or fully invalid list gives mask 0 and the boost never turns on.
                    if (Enum.TryParse(name.Trim(), true, out Heightmap.Biome biome))
                    {
                        _mask |= biome;
                    }
                }
            }
            return _mask;
        }
    }

    /// <summary>
    /// Field refs into MonsterAI; they are null-checked before the trail logic uses them.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetRef = Shared.FieldRef<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<MonsterAI, float> SensedRef = Shared.FieldRef<MonsterAI, float>("m_timeSinceSensedTargetCreature");

    /// <summary>
    /// Keyed weakly, so an entry goes away with its MonsterAI and needs no cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<MonsterAI, State> States = new ConditionalWeakTable<MonsterAI, State>();

    /// <summary>
    /// Character is cached, View and Hear hold the ranges seen at first contact, Next is when to
    /// recheck, and On marks whether the boost is applied.
    /// </summary>
    private sealed class State
    {
        internal Character? Character;
        internal float View, Hear;
        internal float Next;
        internal bool On;
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private static class AIPatch
    {
        private static void Prefix(MonsterAI __instance)
        {
            if (!States.TryGetValue(__instance, out State state))
            {
                // No state is created while disabled, but an existing state keeps running, so
                // turning the feature off restores the ranges at the next check.
                if (!Enabled)
                {
                    return;
                }
                state = new State { Character = __instance.GetComponent<Character>(), View = __instance.m_viewRange, Hear = __instance.m_hearRange };
                States.Add(__instance, state);
            }

            float now = Time.time;
            if (now >= state.Next)
            {
                // The random 0–1 s added spreads the checks of many creatures across frames.
                state.Next = now + 2f + UnityEngine.Random.value;
                Character? self = state.Character;
                bool on = Enabled && self != null && !self.IsTamed() && EnvMan.IsNight()
                    && (Heightmap.FindBiome(self.transform.position) & Mask) != 0;
                if (on != state.On)
                {
                    state.On = on;
                    // Default 30% gives factor 1.3, so a stored view range of 30 becomes 39; when
                    // the boost is off, the factor 1 restores the stored value.
                    float factor = on ? 1f + Mathf.Max(0f, _view?.Value ?? 30f) / 100f : 1f;
                    // Scaling the stored base rather than the current value keeps repeated on/off
                    // switches from compounding.
                    __instance.m_viewRange = state.View * factor;
                    __instance.m_hearRange = state.Hear * factor;
                }
            }

            float trail = _trail?.Value ?? 60f;
            // TrailMeters 0 turns the trail hold off; it also only runs while the boost is on.
            if (!state.On || trail <= 0f || TargetRef == null || SensedRef == null)
            {
                return;
            }
            Character? target = TargetRef(__instance);
            if (target != null && target.IsPlayer() && !target.IsDead() && state.Character != null
                && (target.transform.position - state.Character.transform.position).sqrMagnitude <= trail * trail)
            {
                // Resetting the time since the target was sensed keeps it counted as just sensed,
                // so the AI does not drop a player who stays within range.
                SensedRef(__instance) = 0f;
            }
        }
    }
}

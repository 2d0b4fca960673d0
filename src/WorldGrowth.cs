/*
 * Scales creature health, damage, affix chance, night Bonecaller chance, spawning and player gear
 * by the number of bosses defeated, each as 1 + percent/100 × bosses (affix as added points). Bind
 * creates the config entries; before that, Enabled is false and every multiplier stays neutral.
 * The boss count comes from Levels.BossesDefeated and is cached for a second. Gear is rewritten by
 * ArmorLevels.Apply whenever the two-second poll sees a new count, or when Enabled or the gear
 * percent changes.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

/// <summary>The world grows for every boss defeated (read from [Levels] BossKeys): creature health and damage, affix and Bonecaller chances,
/// spawning in the chosen presets, and the players' weapons and armor.</summary>
internal static class WorldGrowth
{
    private const string Section = "WorldGrowth";

    private static ConfigEntry<bool>? _enabled;

    private static ConfigEntry<float>? _health;
    private static ConfigEntry<float>? _damage;
    private static ConfigEntry<float>? _affix;
    private static ConfigEntry<float>? _bonecaller;
    private static ConfigEntry<float>? _gear;
    private static ConfigEntry<float>? _spawn;
    private static ConfigEntry<string>? _spawnPresets;
    /// <summary>
    /// Time of the next gear poll.
    /// </summary>
    private static float _nextTick;

    /// <summary>
    /// False until Bind has run, and while the entry is off.
    /// </summary>
    internal static bool Enabled => _enabled is { Value: true };

    internal static void Bind(ConfigFile config)
    {
        int order = 1;
        _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
            "EN: When true, the world grows with every boss defeated in it (its key in [Levels] BossKeys): creatures get stronger, special creatures and Hel's Bonecaller come more often, and the players' weapons and armor get stronger too (the keys below, each per boss). False = nothing changes with the bosses. The server value wins." + " " +
            "RU: Если true, мир усиливается с каждым убитым в нём боссом (его ключ в [Levels] BossKeys): мобы сильнее, особые мобы и Костезов Хель приходят чаще, а оружие и броня игроков тоже сильнее (ключи ниже, каждый за одного босса). False — с боссами ничего не меняется. Решает сервер.",
            true, order++);

        _health = ConfigCategories.BindConfig(config, Section, "HealthPercentPerBoss", 2f,
            "EN: Percent more creature health in every biome for each boss defeated (not bosses, chieftains, Hel's Bonecaller or tamed creatures); for creatures as they appear." + " " +
            "RU: На сколько процентов больше здоровья у мобов во всех биомах за каждого убитого босса (кроме боссов, вожаков, Костезова Хель и прирученных); у мобов, которые появляются.",
            true, order++, new AcceptableValueRange<float>(0f, 100f));
        _damage = ConfigCategories.BindConfig(config, Section, "DamagePercentPerBoss", 2f,
            "EN: Percent more creature damage in every biome for each boss defeated, on the same creatures; at once." + " " +
            "RU: На сколько процентов больше урона у мобов во всех биомах за каждого убитого босса, у тех же мобов; сразу.",
            true, order++, new AcceptableValueRange<float>(0f, 100f));
        _affix = ConfigCategories.BindConfig(config, Section, "AffixPercentPerBoss", 1f,
            "EN: Points added to the chance of a special creature with an affix ([Biomes.<biome>] AffixChance) for each boss defeated: 15% and 3 bosses at 1 = 18%." + " " +
            "RU: Сколько пунктов прибавляется к шансу особого моба с аффиксом ([Biomes.<биом>] AffixChance) за каждого убитого босса: 15% и 3 босса по 1 — 18%.",
            true, order++, new AcceptableValueRange<float>(0f, 100f));
        _bonecaller = ConfigCategories.BindConfig(config, Section, "BonecallerPercentPerBoss", 1f,
            "EN: Chance, for each boss defeated, that a creature the world spawns at night (not raids) brings Hel's Bonecaller beside it, " +
            "in any biome, on dry land; one at a time near the players; it leaves at day. Needs [Bonecaller] Enabled." + " " +
            "RU: Шанс за каждого убитого босса, что вместе с мобом, которого мир порождает ночью (не рейды), рядом появится Костезов Хель, " +
            "в любом биоме, на суше; по одному рядом с игроками; днём уходит. Нужен [Bonecaller] Enabled.",
            true, order++, new AcceptableValueRange<float>(0f, 100f));
        _gear = ConfigCategories.BindConfig(config, Section, "GearPercentPerBoss", 2f,
            "EN: Percent more damage of the players' weapons and armor of their armor pieces for each boss defeated, their base and growth per level, " +
            "for good: on what they have and what they craft later (the tooltips show it)." + " " +
            "RU: На сколько процентов больше урон оружия игроков и броня их доспехов за каждого убитого босса, и база, и рост за уровень, " +
            "навсегда: и у того, что есть, и у того, что скрафтят потом (видно в подсказках).",
            true, order++, new AcceptableValueRange<float>(0f, 100f));
        _spawn = ConfigCategories.BindConfig(config, Section, "SpawnPercentPerBoss", 10f,
            "EN: Percent more creature spawning (how many at once and how often, on top of [Biomes.<biome>] SpawnPercent) in every biome " +
            "but the Meadows for each boss defeated, only in the presets of SpawnPresets: 7 bosses at 10 = 1.7x. " +
            "Raids and locations are not changed." + " " +
            "RU: На сколько процентов больше спавн мобов (сколько одновременно и как часто, поверх [Biomes.<биом>] SpawnPercent) во всех " +
            "биомах, кроме Лугов, за каждого убитого босса, только в пресетах из SpawnPresets: 7 боссов по 10 — в 1,7 раза. " +
            "Рейды и локации не меняются.",
            true, order++, new AcceptableValueRange<float>(0f, 100f));
        _spawnPresets = ConfigCategories.BindConfig(config, Section, "SpawnPresets", "Unthinkable",
            "EN: The difficulty presets ([Difficulty] Preset) where " +
            "SpawnPercentPerBoss works, comma separated: Easy, Normal, Hard, Unthinkable; empty = none." + " " +
            "RU: Пресеты сложности ([Difficulty] Preset), где действует SpawnPercentPerBoss, через запятую: Easy, Normal, Hard, Unthinkable; пусто — ни в одном.",
            true, order++);
        // These two settings rewrite gear at once instead of waiting for the next poll.
        _enabled.SettingChanged += (_, _) => ArmorLevels.Apply();
        _gear.SettingChanged += (_, _) => ArmorLevels.Apply();
    }

    /// <summary>
    /// The -10 start forces a count on the first read.
    /// </summary>
    private static float _countedAt = -10f;
    private static int _counted;

    // RUS: Пересчитывается не чаще раза в секунду // ENG: Recounted at most once a second
    internal static int Bosses
    {
        get
        {
            float now = Time.time;
            // Also recounts when the clock reads earlier than the cached time.
            if (now - _countedAt >= 1f || now < _countedAt)
            {
                _countedAt = now;
                _counted = Levels.BossesDefeated;
            }

            return _counted;
        }
    }

    private static float Factor(Character? character, ConfigEntry<float>? percent)
    {
        // Players and tamed creatures always get 1, as does everything while growth is off.
        if (!Enabled || character == null || character.IsPlayer() || character.IsTamed())
        {
            return 1f;
        }

        int bosses = Bosses;
        // Bosses, chieftains and the Bonecaller are excluded, and so is any world with no bosses
        // defeated.
        if (bosses <= 0 || Plugin.IsBoss(character) || Chieftains.Is(character) || Bonecaller.Is(character))
        {
            return 1f;
        }

        // Example: 3 bosses at 2% gives 1.06. An unbound entry falls back to 2.
        return 1f + Mathf.Max(0f, percent?.Value ?? 2f) / 100f * bosses;
    }

    /// <summary>Multiplier on a creature's health for the bosses defeated.</summary>
    internal static float HealthFactor(Character character)
    {
        return Factor(character, _health);
    }

    /// <summary>Multiplier on a creature's damage for the bosses defeated.</summary>
    internal static float DamageFactor(Character character)
    {
        return Factor(character, _damage);
    }

    /// <summary>Extra affix chance for the boss list, every boss counts; used by the affix roll.</summary>
    internal static float AffixBonus
    {
        get
        {
            if (!Enabled)
            {
                return 0f;
            }

            // Example: 3 bosses at 1 gives 3 points, which the roll adds to the biome's chance.
            return Mathf.Max(0f, _affix?.Value ?? 1f) * Bosses;
        }
    }

    /// <summary>
    /// The -1 means not polled yet, or no ZoneSystem. GearFactor uses this polled count, not the
    /// live one.
    /// </summary>
    private static int _gearBosses = -1;

    /// <summary>The multiplier on a player's weapon and armor for their bosses, 1 when these are off; the value the numbers were written at.</summary>
    internal static float GearFactor
    {
        get
        {
            if (!Enabled || _gearBosses <= 0)
            {
                return 1f;
            }

            // Example: 5 bosses at 2% gives 1.10.
            return 1f + Mathf.Max(0f, _gear?.Value ?? 2f) / 100f * _gearBosses;
        }
    }

    private static float _spawnGrowth = 1f;
    private static float _spawnAt = -10f;

    /// <summary>Multiplier on creature spawning for the bosses defeated, 1 outside the presets of SpawnPresets; recounted at most once a second.</summary>
    internal static float SpawnGrowth
    {
        get
        {
            float now = Time.time;
            if (now - _spawnAt >= 1f || now < _spawnAt)
            {
                _spawnAt = now;
                // Outside the listed presets the count is taken as 0, so growth is 1.
                int bosses = Enabled && SpawnInPreset() ? Bosses : 0;
                // Example: 7 bosses at 10 gives 1.7.
                _spawnGrowth = 1f + Mathf.Max(0f, _spawn?.Value ?? 10f) / 100f * bosses;
            }

            return _spawnGrowth;
        }
    }

    private static bool SpawnInPreset()
    {
        string presets = _spawnPresets?.Value ?? string.Empty;
        // An empty list, or StarTiers turned off, means no preset matches.
        if (string.IsNullOrWhiteSpace(presets) || !StarTiers.Enabled)
        {
            return false;
        }

        string current = StarTiers.PresetName;
        // Entries are trimmed and compared without case, so " hard" matches Hard.
        foreach (string preset in presets.Split(','))
        {
            if (string.Equals(preset.Trim(), current, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Own chance of Bonecaller beside a night spawn of anything, for each boss of the party.</summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
    private static class NightBonecallerPatch
    {
        private static void Postfix(Vector3 spawnPoint, bool eventSpawner)
        {
            // Only natural night spawns are eligible: event spawns are skipped, and so is
            // everything when the Bonecaller is off or the world systems are missing.
            if (eventSpawner || !Enabled || !Bonecaller.On || EnvMan.instance == null || !EnvMan.IsNight() || ZoneSystem.instance == null)
            {
                return;
            }

            // The chance is in percent. 4 bosses at 1 gives a 4% roll. Points less than 0.5 m
            // above water level are skipped.
            float chance = Mathf.Max(0f, _bonecaller?.Value ?? 1f) * Bosses;
            if (chance <= 0f || UnityEngine.Random.value * 100f >= chance || spawnPoint.y < ZoneSystem.instance.m_waterLevel + 0.5f)
            {
                return;
            }

            // Any Bonecaller among all characters blocks a new one.
            foreach (Character existing in Character.GetAllCharacters())
            {
                if (Bonecaller.Is(existing))
                {
                    return; // RUS: Один за раз, не пачкой: новый появится, когда тот уйдёт или его убьют // ENG: One at a time, not a pile: a new one appears when that one leaves or is killed
                }
            }

            // The Bonecaller is placed 4 m away in a random horizontal direction and faces back
            // toward the spawn point.
            Vector2 outward = UnityEngine.Random.insideUnitCircle.normalized * 4f;
            Vector3 at = spawnPoint + new Vector3(outward.x, 0f, outward.y);
            // It snaps to solid ground when some is found; otherwise it keeps the spawn point's
            // height.
            if (ZoneSystem.instance.GetSolidHeight(at, out float height, 1000))
            {
                at.y = height;
            }

            Character boney = Bonecaller.SpawnAt(at, new Vector3(-outward.x, 0f, -outward.y));
            if (boney != null && boney.GetBaseAI() is MonsterAI ai)
            {
                // Only a MonsterAI gets the flag that makes it leave at day.
                ai.SetDespawnInDay(true);
            }
        }
    }

    /// <summary>Every two seconds, rewrites the gear numbers when the count of bosses defeated has changed.</summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Update))]
    private static class GearTickPatch
    {
        private static void Postfix()
        {
            // Polls at most every two seconds.
            if (Time.time < _nextTick)
            {
                return;
            }

            _nextTick = Time.time + 2f;
            // The count is -1 without a ZoneSystem, so any later real count differs from it and
            // triggers a rewrite.
            int bosses = ZoneSystem.instance != null ? Bosses : -1;
            if (bosses != _gearBosses)
            {
                _gearBosses = bosses;
                ArmorLevels.Apply();
            }
        }
    }
}

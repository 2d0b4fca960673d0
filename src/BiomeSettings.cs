/*
 * Holds the per-biome config for spawn rate, health, damage, loot, affix and suffix chances and
 * weather, and answers the rest of the mod's questions about them. Bind fills ByBiome with one
 * Entries per row of All. Creature factors go through Applies and HomeBiome: the raid tier is
 * checked first, then the biome stored on the ZDO, then the biome at the creature's position,
 * which the owner writes back. A health change recomputes max health through reflection on owned
 * creatures. Weather is a Harmony postfix that swaps a biome's vanilla entries for a parsed,
 * cached list, and a changed setting forces the weather to re-roll.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// Biome settings, "Biomes" config section: every biome has its own spawn rate, health, damage,
/// loot and weather, which add to the star factors. A creature's numbers are taken from its HOME
/// biome rather than the biome it wanders into: raid creatures come with their raid, every other
/// creature keeps the biome it first appeared in (ZDO biome: assigned once, never moved).
/// Bosses are skipped (boss settings own them), tamed creatures and boss minions too.
/// </summary>
internal static class BiomeSettings
{
    /// <summary>
    /// One biome's bound config entries, plus a parsed weather cache that is only valid for the
    /// environment manager and trimmed setting text it was built from.
    /// </summary>
    private sealed class Entries
    {
        internal ConfigEntry<int> Spawn;
        internal ConfigEntry<int> Health;
        internal ConfigEntry<int> Damage;
        internal ConfigEntry<int> Loot;
        internal ConfigEntry<string> Weather;
        internal ConfigEntry<int> AffixChance;
        internal ConfigEntry<int> SuffixChance;
        /// <summary>
        /// WeatherFor and WeatherRaw are the cache key and WeatherList is the result, which is null
        /// for vanilla; Weather rebuilds all three when either key part differs.
        /// </summary>
        internal EnvMan WeatherFor;
        internal string WeatherRaw;
        internal List<EnvEntry> WeatherList;
    }

    // The generic biomes, in a fixed order for binding and the weather log line:
    // biome, section name, English "the X", Russian.
    internal static readonly (Heightmap.Biome Biome, string Key, string En, string Ru)[] All =
    {
        (Heightmap.Biome.Meadows, "Meadows", "the Meadows", "Луга"),
        (Heightmap.Biome.BlackForest, "BlackForest", "the Black Forest", "Чёрный лес"),
        (Heightmap.Biome.Swamp, "Swamp", "the Swamp", "Болото"),
        (Heightmap.Biome.Mountain, "Mountain", "the Mountains", "Горы"),
        (Heightmap.Biome.Plains, "Plains", "the Plains", "Равнины"),
        (Heightmap.Biome.Mistlands, "Mistlands", "the Mistlands", "Туманные земли"),
        (Heightmap.Biome.AshLands, "Ashlands", "the Ashlands", "Пепельные земли"),
        (Heightmap.Biome.DeepNorth, "DeepNorth", "the Deep North", "Глубокий Север"),
        (Heightmap.Biome.Ocean, "Ocean", "the Ocean", "Океан")
    };

    // The biome each raid tier raids in (tier - 1); "quaveto_raidTier" on a raid creature.
    private static readonly Heightmap.Biome[] TierBiomes =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };

    // Default affix chance per biome, percent a spawned creature is given one.
    private static readonly Dictionary<Heightmap.Biome, int> AffixDefaults = new()
    {
        [Heightmap.Biome.Meadows] = 25,
        [Heightmap.Biome.BlackForest] = 25,
        [Heightmap.Biome.Swamp] = 25,
        [Heightmap.Biome.Mountain] = 25,
        [Heightmap.Biome.Plains] = 25,
        [Heightmap.Biome.Mistlands] = 25,
        [Heightmap.Biome.AshLands] = 25,
        [Heightmap.Biome.DeepNorth] = 25,
        [Heightmap.Biome.Ocean] = 25,
    };

    /// <summary>
    /// Filled only by Bind; before that every lookup misses, so the getters return 100, 0 or 1.
    /// </summary>
    private static readonly Dictionary<Heightmap.Biome, Entries> ByBiome = new();
    /// <summary>
    /// Resolved by reflection and may be null, which is why SetupHealth invokes it with ?. and
    /// catches failures.
    /// </summary>
    private static readonly MethodInfo SetupMaxHealthMethod = AccessTools.Method(typeof(Character), "SetupMaxHealth");
    /// <summary>
    /// Changed checks this for null before writing through it.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnvMan, long> EnvironmentPeriodRef =
        Shared.FieldRef<EnvMan, long>("m_environmentPeriod");
    /// <summary>
    /// Keys are "biome/name" for bad weather entries and "!error" for patch failures, compared
    /// case-insensitively, so each warning is logged once per run.
    /// </summary>
    private static readonly HashSet<string> WarnedWeather = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stores the home biome as (int)Heightmap.Biome; 0 means nothing has been written yet.
    /// </summary>
    internal const string ZdoBiome = "quaveto_biome";

    /// <summary>
    /// Null until Bind runs.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    private static EnvMan _loggedFor;

    /// <summary>
    /// True before Bind as well, because a missing entry counts as enabled.
    /// </summary>
    internal static bool Enabled => _enabled == null || _enabled.Value;

    internal static void Bind(ConfigFile config)
    {
        const string Hint = "EN: When true, every biome follows its own section below: creature spawning, health, " +
                            "damage and loot of its creatures, and its weather. A creature belongs to the biome " +
                            "where it appeared (a raid creature to its raid's biome), so it keeps its numbers " +
                            "wherever it walks. Bosses have their own sections under Bosses; tamed creatures and " +
                            "boss minions stay as they are. False = vanilla in every biome. The server value wins. " +
                            "RU: Если true, каждый биом живёт по своей секции ниже: спавн мобов, их здоровье, урон " +
                            "и лут, погода. Моб относится к биому, где появился (моб рейда — к биому рейда), и " +
                            "сохраняет свои числа, куда бы ни ушёл. У боссов свои секции в разделе «Боссы»; " +
                            "прирученные и свита боссов не меняются. False — ваниль во всех биомах. Решает сервер.";
        // Toggling the master switch refreshes loaded creatures' health and also re-rolls the
        // weather.
        _enabled = ConfigCategories.BindConfig(config, "Biomes", "Enabled", true, Hint, order: 1);
        _enabled.SettingChanged += (_, _) => Changed(true);
        foreach (var (biome, key, english, russian) in All)
        {
            var section = "Biomes." + key;
            ConfigCategories.MoveKey(config, "Spawns", key, section, "SpawnPercent");
            var entries = new Entries();
            entries.Spawn = ConfigCategories.BindConfig(config, section, "SpawnPercent", 100,
                $"EN: Creature spawning in {english}, percent of vanilla: 150 = up to 1.5x as many creatures around at once " +
                "and they come 1.5x as often, 50 = half. Raids and creatures of locations (crypts, camps) are not changed. " +
                "More creatures cost more CPU and network. 100 = vanilla. RU: Спавн мобов, биом «" + russian + "», в процентах " +
                "от ванили: 150 — одновременно до 1,5 раза больше мобов, и появляются они в 1,5 раза чаще, 50 — вдвое меньше. " +
                "Рейды и мобы локаций (склепы, лагеря) не меняются. Больше мобов — больше нагрузка на процессор и сеть. 100 — ваниль.",
                acceptableValues: new AcceptableValueRange<int>(10, 500), order: 1);
            entries.Health = ConfigCategories.BindConfig(config, section, "HealthPercent", 100,
                $"EN: Health of the creatures of {english}, percent, on top of the stars and the players online: 150 = 1.5x. " +
                "Applies to loaded creatures at once. 100 = no change. RU: Здоровье мобов биома «" + russian + "» в процентах, " +
                "поверх звёзд и игроков онлайн: 150 — в 1,5 раза больше. Загруженным мобам применяется сразу. 100 — без изменений.",
                acceptableValues: new AcceptableValueRange<int>(10, 1000), order: 2);
            entries.Damage = ConfigCategories.BindConfig(config, section, "DamagePercent", 100,
                $"EN: Damage of the creatures of {english}, percent, on top of the stars and the players online: 150 = 1.5x. " +
                "100 = no change. RU: Урон мобов биома «" + russian + "» в процентах, поверх звёзд и игроков онлайн: " +
                "150 — в 1,5 раза больше. 100 — без изменений.",
                acceptableValues: new AcceptableValueRange<int>(10, 1000), order: 3);
            entries.Loot = ConfigCategories.BindConfig(config, section, "LootPercent", 100,
                $"EN: Loot of the creatures of {english}, percent, on top of the star loot multiplier; " +
                "Difficulty/MaxLootMultiplier caps the total. Scales the same drops as the stars do (never trophies). " +
                "100 = no change. RU: Лут мобов биома «" + russian + "» в процентах, поверх множителя лута за звёзды; " +
                "потолок итога — Difficulty/MaxLootMultiplier. Умножается тот же лут, что и звёздами (трофеи никогда). " +
                "100 — без изменений.",
                acceptableValues: new AcceptableValueRange<int>(10, 1000), order: 4);
            entries.Weather = ConfigCategories.BindConfig(config, section, "Weather", string.Empty,
                $"EN: Weather of {english}: environment:weight pairs, comma separated, for example " +
                "\"Clear:5, Rain:1, ThunderStorm:1\" (a weight is how often it comes compared with the others). " +
                "Empty = vanilla. Any environment of the game can be used, also one of another biome; " +
                "the vanilla lists of every biome and all names are written to the log when the world loads. " +
                "Takes effect at the next weather change. RU: Погода биома «" + russian + "»: пары погода:вес через запятую, " +
                "например \"Clear:5, Rain:1, ThunderStorm:1\" (вес — насколько часто она выпадает по сравнению с другими). " +
                "Пусто — ваниль. Можно брать любую погоду игры, в том числе чужого биома; ванильные списки всех биомов и " +
                "все названия пишутся в лог при загрузке мира. Действует со следующей смены погоды.",
                order: 5);
            // Every biome in AffixDefaults maps to 25, and a biome missing from the table falls
            // back to 25 too.
            entries.AffixChance = ConfigCategories.BindConfig(config, section, "AffixChance",
                AffixDefaults.TryGetValue(biome, out var chance) ? chance : 25,
                $"EN: Percent of the creatures of {english} born special, with an affix (Affixes; raid creatures by their raid's biome). " +
                "Works whatever [Biomes] Enabled says; [Affixes] Enabled switches it. 0 = none. RU: Сколько процентов мобов биома " +
                "«" + russian + "» рождаются особыми, с аффиксом (Affixes; мобы рейда — по биому рейда). Работает при любом " +
                "[Biomes] Enabled; включается в [Affixes] Enabled. 0 — ни одного.",
                acceptableValues: new AcceptableValueRange<int>(0, 100), order: 6);
            entries.SuffixChance = ConfigCategories.BindConfig(config, section, "SuffixChance", 20,
                $"EN: Percent of the special creatures of {english} (those born with an affix) that also get a suffix: Berserker " +
                "or Necromancer (Affixes.Suffix.*; raid creatures by their raid's biome). 0 = none. RU: Сколько процентов особых " +
                "мобов биома «" + russian + "» (рождённых с аффиксом) получают ещё и суффикс: берсерк или некромант (Affixes.Suffix.*; " +
                "мобы рейда — по биому рейда). 0 — ни одного.",
                acceptableValues: new AcceptableValueRange<int>(0, 100), order: 7);
            // Stored before the handlers below are attached, so RefreshHealth and Weather can
            // already find this biome.
            ByBiome[biome] = entries;
            // Only health needs an active push, because max health is computed once; damage, loot
            // and spawn are read from .Value on each call.
            entries.Health.SettingChanged += (_, _) => RefreshHealth();
            // Only the weather period is reset here; Weather notices the new text through its
            // cache key and re-parses it.
            entries.Weather.SettingChanged += (_, _) => Changed(false);
        }
    }

    /// <summary>
    /// health is true only for the master switch; a weather change passes false and skips the
    /// creature loop.
    /// </summary>
    private static void Changed(bool health)
    {
        if (health)
            RefreshHealth();
        // With no environment manager there is nothing to reset, and the new list is used the
        // first time environments are asked for.
        if (EnvMan.instance != null && EnvironmentPeriodRef != null)
            EnvironmentPeriodRef(EnvMan.instance) = -1L; // re-roll the weather at the next update
    }

    // Spawn rate percent of a biome, 10..500, 100 = vanilla (also when the settings are off).
    internal static int SpawnPercent(Heightmap.Biome biome) =>
        ByBiome.TryGetValue(biome, out var entries) ? Mathf.Clamp(entries.Spawn?.Value ?? 100, 10, 500) : 100;

    // Percent a creature of a biome is born with an affix (0..100, also when the settings are off).
    internal static float AffixChance(Heightmap.Biome biome) =>
        ByBiome.TryGetValue(biome, out var entries) ? Mathf.Clamp(entries.AffixChance?.Value ?? 0, 0, 100) : 0f;

    // Percent of the special creatures of a biome that also get a suffix (0..100).
    internal static float SuffixChance(Heightmap.Biome biome) =>
        ByBiome.TryGetValue(biome, out var entries) ? Mathf.Clamp(entries.SuffixChance?.Value ?? 0, 0, 100) : 0f;

    /// <summary>
    /// Players, bosses and minions are always excluded. Tamed creatures pass only when tamedToo is
    /// set and BeastTaming.KeepsWild agrees. The master switch gates all of this.
    /// </summary>
    private static bool Applies(Character character, bool tamedToo = false) =>
        Enabled && character != null && !character.IsPlayer() &&
        (!character.IsTamed() || (tamedToo && BeastTaming.KeepsWild(character))) &&
        !Plugin.IsBoss(character) && !StarTiers.IsMinion(Plugin.GetPrefabName(character.gameObject));

    // The biome a creature's numbers are taken from: its raid's biome while it belongs to one,
    // otherwise the biome it first appeared in. The ZDO field is written once (when it is zero),
    // so a creature keeps its setting even if it walks into another biome's land.
    internal static Heightmap.Biome HomeBiome(Character character)
    {
        // Reads the ZDO only through a valid view; without one, the creature's biome comes from
        // its current position.
        var zNetView = character.GetComponent<ZNetView>();
        var zdo = zNetView != null && zNetView.IsValid() ? zNetView.GetZDO() : null;
        if (zdo != null)
        {
            // Raid membership wins over the stored home. Tier 1 maps to Meadows, and a tier of 9
            // or more is clamped to index 7, which is DeepNorth.
            var tier = zdo.GetInt("quaveto_raidTier", 0);
            if (tier > 0)
                return TierBiomes[Mathf.Clamp(tier - 1, 0, TierBiomes.Length - 1)];
            // Checked after the raid tier, so a stored home never overrides a raid's biome.
            var home = zdo.GetInt(ZdoBiome, 0);
            if (home > 0)
                return (Heightmap.Biome)home;
        }
        // Yields None when no world generator exists; Factor then finds no entry for None and
        // returns 1.
        var at = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(character.transform.position) : Heightmap.Biome.None;
        // Only the owner writes, and only a real biome. A non-owner therefore recomputes the biome
        // from its position on every call until the owner's value arrives.
        if (zdo != null && zNetView.IsOwner() && at != Heightmap.Biome.None)
            zdo.Set(ZdoBiome, (int)at);
        return at;
    }

    /// <summary>
    /// Returns 1 when Applies rejects the creature or its home biome has no section. Otherwise the
    /// chosen percent is clamped to 10..1000 and divided by 100, so 150 gives 1.5 and 5 is raised
    /// to 10, giving 0.1.
    /// </summary>
    private static float Factor(Character character, Func<Entries, ConfigEntry<int>> pick, bool tamedToo = false)
    {
        if (!Applies(character, tamedToo) || !ByBiome.TryGetValue(HomeBiome(character), out var entries))
            return 1f;
        // pick selects which of the entry's settings this factor reads.
        var value = pick(entries);
        return value != null ? Mathf.Clamp(value.Value, 10, 1000) / 100f : 1f;
    }

    /// <summary>
    /// Health and damage pass tamedToo so creatures BeastTaming keeps wild still scale; loot below
    /// does not, so every tamed creature's loot factor is 1.
    /// </summary>
    internal static float HealthFactor(Character character) => Factor(character, e => e.Health, true);
    // Health or damage factor of a biome without a creature, 1 with the settings off.
    internal static float FactorOf(Heightmap.Biome biome, bool health) =>
        Enabled && ByBiome.TryGetValue(biome, out var entries) && (health ? entries.Health : entries.Damage) is { } value
            ? Mathf.Clamp(value.Value, 10, 1000) / 100f : 1f;
    /// <summary>
    /// Same lookup as HealthFactor, reading DamagePercent instead.
    /// </summary>
    internal static float DamageFactor(Character character) => Factor(character, e => e.Damage, true);
    /// <summary>
    /// Without tamedToo, every tamed creature gets factor 1 here.
    /// </summary>
    internal static float LootFactor(Character character) => Factor(character, e => e.Loot);

    // Recomputes max health, scaled by the new factors.
    internal static void SetupHealth(Character character)
    {
        // The reflected SetupMaxHealth recomputes max health, which picks up the current factors.
        // A failure only logs a warning, and the creature keeps its old maximum.
        try { SetupMaxHealthMethod?.Invoke(character, null); }
        catch (Exception e) { Shared.Log.LogWarning("QUAVETO: could not set a creature's max health again: " + e.Message); }
    }

    // Raid creatures take the raid's biome's health factor as soon as they spawn (on the owner).
    internal static void Spawned(GameObject go)
    {
        // Acts only on the owner and only for creatures carrying a raid tier; HomeBiome will then
        // resolve to the raid's biome.
        var character = Plugin.FindCharacter(go);
        var zNetView = character != null ? character.GetComponent<ZNetView>() : null;
        if (zNetView != null && zNetView.IsValid() && zNetView.IsOwner() &&
            zNetView.GetZDO().GetInt("quaveto_raidTier", 0) > 0 && Applies(character))
            SetupHealth(character);
    }

    // Changing a biome setting applies it to all loaded creatures this peer owns at once.
    internal static void RefreshHealth()
    {
        // Returns early when there is no character list or no network instance.
        var characters = Character.GetAllCharacters();
        if (characters == null || ZNet.instance == null)
            return;
        foreach (var character in characters)
        {
            // Applies is not checked here. Creatures whose factor has just fallen back to 1, for
            // example after the settings are switched off, also get their health recomputed.
            var zNetView = character != null && !character.IsPlayer() ? character.GetComponent<ZNetView>() : null;
            // Dead creatures are skipped, and each peer recomputes only the creatures it owns.
            if (zNetView != null && zNetView.IsValid() && zNetView.IsOwner() && !character.IsDead())
                SetupHealth(character);
        }
    }

    // The vanilla weather setup of a biome.
    private static BiomeEnvSetup Setup(EnvMan env, Heightmap.Biome biome)
    {
        // Linear search that returns the first setup for the biome; a missing list or no match
        // gives null.
        if (env.m_biomes == null)
            return null;
        foreach (var setup in env.m_biomes)
            if (setup != null && setup.m_biome == biome)
                return setup;
        return null;
    }

    /// <summary>
    /// Case-insensitive, first match wins; the result's m_name gives the game's own spelling.
    /// </summary>
    private static EnvSetup FindEnv(EnvMan env, string name)
    {
        if (env.m_environments == null)
            return null;
        foreach (var entry in env.m_environments)
            if (entry != null && string.Equals(entry.m_name, name, StringComparison.OrdinalIgnoreCase))
                return entry;
        return null;
    }

    // The weather list of a biome, rebuilt when the setting or the environment list changes.
    private static List<EnvEntry> Weather(EnvMan env, Heightmap.Biome biome, Entries entries)
    {
        // The trimmed text is part of the cache key, so surrounding spaces alone do not cause a
        // rebuild.
        var raw = (entries.Weather?.Value ?? string.Empty).Trim();
        // The environment manager is compared by reference; a new instance forces a fresh parse
        // against its environment list.
        if (entries.WeatherFor == env && entries.WeatherRaw == raw)
            return entries.WeatherList;
        entries.WeatherFor = env;
        entries.WeatherRaw = raw;
        // Cleared before parsing, so an empty setting caches null, which means vanilla.
        entries.WeatherList = null;
        if (raw.Length == 0)
            return null; // vanilla
        var list = new List<EnvEntry>();
        foreach (var part in raw.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.Length == 0)
                continue;
            var name = trimmed;
            var weight = 1f;
            // The last colon splits name from weight. "Rain:2" gives Rain with weight 2, and
            // "Rain" keeps weight 1. For "Rain:x" the parse fails and the whole text is treated as
            // a name, which FindEnv rejects. colon > 0 rules out an empty name.
            var colon = trimmed.LastIndexOf(':');
            if (colon > 0 && float.TryParse(trimmed.Substring(colon + 1).Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            {
                name = trimmed.Substring(0, colon).Trim();
                weight = parsed;
            }
            var found = FindEnv(env, name);
            // Unknown names and weights of 0 or less are dropped and warned about once for each
            // biome and name pair.
            if (found == null || weight <= 0f)
            {
                if (WarnedWeather.Add(biome + "/" + name))
                    Shared.Log.LogWarning($"QUAVETO: [Biomes.{biome}] Weather: \"{trimmed}\" is not a weather of this game " +
                        "(or its weight is not above 0); it is left out. Names are in the log line \"weather of every biome\".");
                continue;
            }
            // m_env is filled with the found EnvSetup directly, so the entry needs no lookup by
            // name.
            list.Add(new EnvEntry { m_environment = found.m_name, m_weight = weight, m_env = found });
        }
        // If every entry was dropped the cache holds null and the biome stays vanilla, and the
        // same text is not parsed again.
        entries.WeatherList = list.Count > 0 ? list : null;
        return entries.WeatherList;
    }

    // Names of every environment of the game and the vanilla weather of every biome, written once
    // per environment manager (the first time any biome's weather is asked).
    private static void LogVanilla(EnvMan env)
    {
        // Logged once per environment manager instance; a new instance logs again.
        if (ReferenceEquals(_loggedFor, env))
            return;
        _loggedFor = env;
        var builder = new System.Text.StringBuilder("QUAVETO: vanilla weather of every biome (name:weight, for [Biomes.<biome>] Weather):");
        foreach (var (biome, key, _, _) in All)
        {
            var setup = Setup(env, biome);
            builder.Append("\n  ").Append(key).Append(": ");
            if (setup?.m_environments != null)
            {
                var first = true;
                foreach (var entry in setup.m_environments)
                    if (entry != null && !entry.m_ashlandsOverride && !entry.m_deepnorthOverride)
                    {
                        builder.Append(first ? string.Empty : ", ").Append(entry.m_environment).Append(':').Append(entry.m_weight.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        first = false;
                    }
            }
        }
        var names = new List<string>();
        // A null environment list gives an empty names line.
        foreach (var entry in env.m_environments ?? new List<EnvSetup>())
            if (entry != null && !string.IsNullOrEmpty(entry.m_name))
                names.Add(entry.m_name);
        builder.Append("\n  all weather names: ").Append(string.Join(", ", names));
        Shared.Log.LogInfo(builder.ToString());
    }

    // EnvMan.GetAvailableEnvironments: the weather list of a biome. A biome with a weather setting
    // gets exactly its list in place of its vanilla entries; the Ashlands and Deep North overrides stay.
    [HarmonyPatch(typeof(EnvMan), "GetAvailableEnvironments")]
    private static class WeatherPatch
    {
        /// <summary>
        /// Runs after the vanilla method has built __result for this sector and edits that list in
        /// place.
        /// </summary>
        private static void Postfix(EnvMan __instance, BiomeSector biome, List<EnvEntry> __result)
        {
            if (__instance == null || biome == null || __result == null)
                return;
            try
            {
                // Runs whatever Enabled says, so the vanilla lists reach the log even with the
                // settings off.
                LogVanilla(__instance);
                var list = Enabled && ByBiome.TryGetValue(biome.Biome, out var entries)
                    ? Weather(__instance, biome.Biome, entries) : null;
                // A null list (vanilla or settings off) or a biome with no setup leaves __result
                // untouched.
                var setup = list != null ? Setup(__instance, biome.Biome) : null;
                if (setup == null)
                    return;
                // Removes only the vanilla entries that belong to this biome's setup, found with
                // Contains. Ashlands and Deep North override entries stay.
                __result.RemoveAll(e => e != null && !e.m_ashlandsOverride && !e.m_deepnorthOverride && setup.m_environments.Contains(e));
                // The cached list's entries go first. The same EnvEntry objects are inserted on
                // every call, not copies.
                __result.InsertRange(0, list);
            }
            catch (Exception e)
            {
                // Any failure is logged once per run, and the vanilla result stays as far as it
                // was left.
                if (WarnedWeather.Add("!error"))
                    Shared.Log.LogWarning("QUAVETO: biome weather failed, the weather stays vanilla. " + e);
            }
        }
    }
}

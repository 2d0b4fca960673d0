/*
 * Adds extra drops of soft tissue and sap to the loot list of creatures whose home biome is in a
 * configured set. AddDrops gates on the enabled flag, tame and player status and the biome mask,
 * then calls Add once for each drop type that applies. Add resolves the prefab and rolls an amount
 * per star. The biome and sap-creature lists are parsed from their config strings and cached, and
 * reparsed only when a string changes, so synced server values take effect on the next call.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    internal static class MistLoot
    {
        private const string Section = "Loot.Mistlands";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _biomes;
        private static ConfigEntry<string> _tissue;
        private static ConfigEntry<int> _tissueMin, _tissueMax;
        private static ConfigEntry<string> _sap;
        private static ConfigEntry<int> _sapMin, _sapMax;
        private static ConfigEntry<string> _sapCreatures;

        /// <summary>
        /// Case-insensitive prefab names parsed from _sapCreatures; IsSapCreature rebuilds them
        /// whenever the config string differs from _creaturesRaw.
        /// </summary>
        private static readonly HashSet<string> SapNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static string _biomesRaw;
        private static Heightmap.Biome _biomeMask;
        private static string _creaturesRaw;

        internal static void Bind(ConfigFile config)
        {
            // Incremented after each option, so the options get orders 0 through 7 in declaration
            // order.
            int order = 0;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: Special creatures and dvergr mages of these biomes drop soft tissue and sap per star. RU: Особые мобы и дверги-маги этих биомов роняют мягкие ткани и живицу за звезду.",
                synced: true, order: order++);
            _biomes = ConfigCategories.BindConfig(config, Section, "Biomes", "Mistlands",
                "EN: Biomes of the creature (where it was born) that drop it, comma-separated. RU: Биомы моба (где он появился), с которых падает, через запятую.",
                synced: true, order: order++);
            _tissue = ConfigCategories.BindConfig(config, Section, "SoftTissuePrefab", "Softtissue",
                "EN: The item a special creature (any affix) drops for each star; empty = nothing. RU: Что падает с особого моба (любой аффикс) за каждую звезду; пусто — ничего.",
                synced: true, order: order++);
            _tissueMin = ConfigCategories.BindConfig(config, Section, "SoftTissueMinPerStar", 2,
                "EN: Fewest of it per star (a creature without stars rolls once), never multiplied by the loot. RU: Наименьшее количество за звезду (моб без звёзд бросает один раз), лут его не умножает.",
                synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 100));
            _tissueMax = ConfigCategories.BindConfig(config, Section, "SoftTissueMaxPerStar", 3,
                "EN: Most of it per star. RU: Наибольшее количество за звезду.",
                synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 100));
            _sap = ConfigCategories.BindConfig(config, Section, "SapPrefab", "Sap",
                "EN: The item an Arcane creature and a dvergr mage (SapCreatures) drop for each star; empty = nothing. RU: Что падает с Магического моба и двергов-магов (SapCreatures) за каждую звезду; пусто — ничего.",
                synced: true, order: order++);
            _sapMin = ConfigCategories.BindConfig(config, Section, "SapMinPerStar", 3,
                "EN: Fewest of it per star (a creature without stars rolls once), never multiplied by the loot. RU: Наименьшее количество за звезду (моб без звёзд бросает один раз), лут его не умножает.",
                synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 100));
            _sapMax = ConfigCategories.BindConfig(config, Section, "SapMaxPerStar", 4,
                "EN: Most of it per star. RU: Наибольшее количество за звезду.",
                synced: true, order: order++, acceptableValues: new AcceptableValueRange<int>(0, 100));
            _sapCreatures = ConfigCategories.BindConfig(config, Section, "SapCreatures", "DvergerMage, DvergerMageFire, DvergerMageIce, DvergerMageSupport",
                "EN: Creatures (prefab names) that drop the sap whatever their affix. RU: Мобы (имена префабов), с которых живица падает при любом аффиксе.",
                synced: true, order: order++);
        }

        // Extra drops for creatures whose home biome is one of Biomes; tamed creatures and players drop nothing.
        internal static void AddDrops(Character character, int level, List<KeyValuePair<GameObject, int>> result)
        {
            // Every check has to pass: a null creature or result list, a tamed creature, a player,
            // no ZNetScene, or a home biome outside the mask ends the call with nothing added.
            if (!(_enabled != null && _enabled.Value) || character == null || result == null || character.IsTamed() || character.IsPlayer()
                || ZNetScene.instance == null || (BiomeSettings.HomeBiome(character) & BiomeMask()) == 0)
                return;
            // Any affix gives tissue, and the Magic affix or a listed prefab gives sap; both can
            // apply to one creature, which adds two separate entries.
            if (Affixes.Active(character) != Affix.None)
                Add(_tissue, _tissueMin, _tissueMax, level, result);
            if (Affixes.Has(character, Affix.Magic) || IsSapCreature(Utils.GetPrefabName(character.gameObject)))
                Add(_sap, _sapMin, _sapMax, level, result);
        }

        /// <summary>
        /// Rolls once per star, with stars = level − 1 but at least 1. Random.Range excludes its
        /// int upper bound, hence rollMax + 1, and rollMax is lifted to rollMin if configured
        /// lower. Example: tissue 2..3 at level 3 gives two rolls of 2 or 3, totalling 4 to 6;
        /// level 1 gives one roll. A blank or unknown prefab name, or a zero total, adds nothing.
        /// </summary>
        private static void Add(ConfigEntry<string> prefab, ConfigEntry<int> least, ConfigEntry<int> most, int level, List<KeyValuePair<GameObject, int>> result)
        {
            string name = prefab == null || prefab.Value == null ? null : prefab.Value.Trim();
            GameObject go = string.IsNullOrEmpty(name) ? null : ZNetScene.instance.GetPrefab(name);
            if (go == null)
                return;
            int rollMin = Mathf.Max(0, least == null ? 0 : least.Value);
            int rollMax = Mathf.Max(rollMin, most == null ? rollMin : most.Value);
            int stars = Mathf.Max(1, level - 1);
            int amount = 0;
            for (int i = 0; i < stars; i++)
                amount += Random.Range(rollMin, rollMax + 1);
            if (amount > 0)
                result.Add(new KeyValuePair<GameObject, int>(go, amount));
        }

        // The gate mask, parsed from the config string so a server value is picked up the way the option says.
        private static Heightmap.Biome BiomeMask()
        {
            string raw = _biomes == null ? null : _biomes.Value;
            if (raw == null)
                raw = string.Empty;
            // Each part is matched case-insensitively against Heightmap.Biome and OR-ed into the
            // mask; empty or unknown parts are skipped. An empty or fully unknown list therefore
            // yields None, and AddDrops then adds nothing.
            if (raw != _biomesRaw)
            {
                _biomesRaw = raw;
                _biomeMask = Heightmap.Biome.None;
                foreach (string part in raw.Split(','))
                {
                    Heightmap.Biome bit;
                    if (System.Enum.TryParse<Heightmap.Biome>(part.Trim(), true, out bit))
                        _biomeMask |= bit;
                }
            }
            return _biomeMask;
        }

        /// <summary>
        /// Exact, case-insensitive match of the prefab name from Utils.GetPrefabName against the
        /// cached list; a null name never matches.
        /// </summary>
        private static bool IsSapCreature(string prefab)
        {
            string raw = _sapCreatures == null ? null : _sapCreatures.Value;
            if (raw == null)
                raw = string.Empty;
            if (raw != _creaturesRaw)
            {
                _creaturesRaw = raw;
                SapNames.Clear();
                foreach (string part in raw.Split(','))
                {
                    string name = part.Trim();
                    if (name.Length > 0)
                        SapNames.Add(name);
                }
            }
            return prefab != null && SapNames.Contains(prefab);
        }
    }
}

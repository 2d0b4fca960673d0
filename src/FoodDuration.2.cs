/*
 * Rewrites the burn time of food items in the game's item database from four config entries, and
 * restores it when the feature is turned off. Bind registers the entries and hooks each one's
 * change event to Apply, so edits take effect at once. Apply collects the names to leave alone:
 * feasts, the foods they serve and the Exclude list. It then gives each remaining food prefab a
 * target duration computed from a remembered game value, and writes it only when it differs. Two
 * name-keyed tables, holding the game's value and the value last written, let Apply run any number
 * of times without stacking the multiplier.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace QUAVETO
{
    internal static class FoodDuration
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        private static ConfigEntry<float> _baseMinutes;
        private static ConfigEntry<string> _exclude;

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "Food", "Enabled", true,
                "EN: When true, every food lasts BaseMinutes, then longer by DurationMultiplier. Feasts are never changed. RU: Если true, любая еда действует BaseMinutes, потом дольше на DurationMultiplier. Пиры не меняются.", true, 1);
            _multiplier = ConfigCategories.BindConfig(config, "Food", "DurationMultiplier", 1.5f,
                "EN: Food duration multiplier. 1.5 = +50%: 30 minutes becomes 45. 1 = vanilla. RU: Множитель длительности еды. 1.5 = +50%: 30 минут становятся 45. 1 = ваниль.", true, 2, new AcceptableValueRange<float>(0.1f, 10f));
            _baseMinutes = ConfigCategories.BindConfig(config, "Food", "BaseMinutes", 30f,
                "EN: Duration every food starts from, in minutes, before DurationMultiplier: dishes and raw food alike (vanilla gives 10-30). With 30 and 1.5 all food lasts 45 minutes. 0 = each food keeps its vanilla time. Feasts and Exclude keep their own. RU: С какой длительности в минутах начинается любая еда до DurationMultiplier: и блюда, и сырые продукты (в ванили 10-30). При 30 и 1.5 вся еда действует 45 минут. 0 = у каждой еды своё ванильное время. Пиры и Exclude остаются со своим.", true, 3, new AcceptableValueRange<float>(0f, 300f));
            _exclude = ConfigCategories.BindConfig(config, "Food", "Exclude", "", "EN: Comma-separated food prefab names that keep their own duration. Feasts are skipped anyway. RU: Префабы еды через запятую, у которых длительность не меняется. Пиры пропускаются и так.", true, 4);

            // Each change re-runs the whole of Apply, so moving from 1.5 to 2 recomputes from the
            // game's time, not from the already lengthened one.
            _enabled.SettingChanged += delegate { Apply(); };
            _multiplier.SettingChanged += delegate { Apply(); };
            _baseMinutes.SettingChanged += delegate { Apply(); };
            _exclude.SettingChanged += delegate { Apply(); };
        }

        internal static void Apply()
        {
            // Before Bind or before the item database exists there is nothing to change, so this
            // call does nothing and Apply must run again later to take effect.
            if (_enabled == null || ObjectDB.instance == null)
            {
                return;
            }
            HashSet<string> excluded = FeastFoods();
            // Entries are trimmed and blank ones dropped, so "A, ,B" adds A and B; the set
            // compares names ignoring case.
            foreach (string name in (_exclude.Value ?? string.Empty).Split(','))
            {
                string trimmed = name.Trim();
                if (trimmed.Length > 0)
                {
                    excluded.Add(trimmed);
                }
            }

            // When turned off, the factor is 1 and the base below is 0, so every food is written
            // back to its remembered game time, rounded.
            float factor = _enabled.Value ? Math.Max(0.1f, _multiplier.Value) : 1f;
            // Start every food from the same length, so 30 and 1.5 give all of it 45 minutes.
            float baseSeconds = _enabled.Value ? Mathf.Clamp(_baseMinutes?.Value ?? 0f, 0f, 300f) * 60f : 0f;
            int changed = 0;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop.ItemData.SharedData shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared == null || shared.m_foodBurnTime <= 0f)
                {
                    continue; // not a food
                }
                // No health, stamina or eitr, so there is nothing to prolong.
                if (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f)
                {
                    continue;
                }

                string name = prefab.name;
                float current = shared.m_foodBurnTime;
                // Worked case: the game time is 1800 s and Apply writes 2700. On the next run,
                // current 2700 matches WrittenTime, so original stays 1800 and the target is again
                // 2700 rather than 4050.
                if (!BaseTime.TryGetValue(name, out float original) || !WrittenTime.TryGetValue(name, out float written)
                    || !Mathf.Approximately(written, current))
                {
                    // A time that was not written by this mod is the game's own value.
                    original = current;
                    BaseTime[name] = original;
                }
                // A name containing "Feast" in any case is kept even when ZNetScene could not list
                // the feasts. Otherwise, with BaseMinutes 0, a 600 s food at x1.5 becomes 900 s.
                float wanted = excluded.Contains(name) || name.IndexOf("Feast", StringComparison.OrdinalIgnoreCase) >= 0
                    ? original // feasts keep their own duration
                    : Mathf.Round((baseSeconds > 0f ? baseSeconds : original) * factor);
                if (!Mathf.Approximately(wanted, current))
                {
                    shared.m_foodBurnTime = wanted;
                    changed++;
                }
                // The target is recorded even when nothing was written, so the next run can tell
                // it apart from a value set elsewhere.
                WrittenTime[name] = wanted;
            }
            if (changed > 0)
            {
                Plugin.Log.LogInfo($"Food: changed the duration of {changed} foods (base {(baseSeconds > 0f ? baseSeconds / 60f + " min" : "vanilla")}, x{factor}, {excluded.Count} kept as they are)");
            }
        }

        // Feast prefabs and the foods they serve keep their own duration.
        private static HashSet<string> FeastFoods()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Without the scene, only the "Feast" name check and the Exclude list keep feast items
            // unchanged.
            if (ZNetScene.instance == null)
            {
                return names;
            }
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Feast feast = prefab != null ? prefab.GetComponent<Feast>() : null;
                if (feast == null)
                {
                    continue;
                }
                names.Add(prefab.name);
                if (feast.m_foodItem != null)
                {
                    names.Add(feast.m_foodItem.gameObject.name);
                }
            }
            return names;
        }

        /// <summary>
        /// The burn time taken as each food's own game value, keyed by prefab name ignoring case.
        /// </summary>
        private static readonly Dictionary<string, float> BaseTime = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The last target Apply set for each food, compared with the live value to detect changes
        /// made elsewhere.
        /// </summary>
        private static readonly Dictionary<string, float> WrittenTime = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    }
}

/*
 * Rewrites the burn time of food items in ObjectDB from a remembered base time, a configured base
 * length and a multiplier. Apply runs on every setting change and may run many times. BaseTime
 * holds each item's last value not written here, and WrittenTime holds the last value written
 * here. A repeat call therefore starts from the base again instead of stacking the multiplier.
 * With the feature off, each base time is written back. Feasts, found by Feast components in
 * ZNetScene or by name, and the Exclude list keep their base time.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// Every food lasts longer. Each food item's burn time becomes BaseMinutes (or the food's own
/// time) times the multiplier. Feasts and everything on the exclude list are left untouched.
/// </summary>
internal static class FoodDuration
{
    /// <summary>
    /// Maps each item prefab name, case-insensitively, to the burn time in seconds taken as that
    /// item's own.
    /// </summary>
    private static readonly Dictionary<string, float> BaseTime = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each item to the burn time last set here. Apply compares it with the current value to
    /// spot changes made elsewhere.
    /// </summary>
    private static readonly Dictionary<string, float> WrittenTime = new(StringComparer.OrdinalIgnoreCase);
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<float> _multiplier = null!;
    private static ConfigEntry<float> _baseMinutes = null!;
    private static ConfigEntry<string> _exclude = null!;

    internal static void Bind(ConfigFile config)
    {
        _enabled = ConfigCategories.BindConfig(config, "Food", "Enabled", true,
            "EN: When true, every food lasts BaseMinutes, then longer by DurationMultiplier. Feasts are never changed. " +
            "RU: Если true, любая еда действует BaseMinutes, потом дольше на DurationMultiplier. Пиры не меняются.", order: 1);
        _multiplier = ConfigCategories.BindConfig(config, "Food", "DurationMultiplier", 1.5f,
            "EN: Food duration multiplier. 1.5 = +50%: 30 minutes becomes 45. 1 = vanilla. " +
            "RU: Множитель длительности еды. 1.5 = +50%: 30 минут становятся 45. 1 = ваниль.", order: 2,
            acceptableValues: new AcceptableValueRange<float>(0.1f, 10f));
        _baseMinutes = ConfigCategories.BindConfig(config, "Food", "BaseMinutes", 30f,
            "EN: Duration every food starts from, in minutes, before DurationMultiplier: dishes and raw food alike (vanilla gives 10-30). With 30 and 1.5 all food lasts 45 minutes. 0 = each food keeps its vanilla time. Feasts and Exclude keep their own. " +
            "RU: С какой длительности в минутах начинается любая еда до DurationMultiplier: и блюда, и сырые продукты (в ванили 10-30). При 30 и 1.5 вся еда действует 45 минут. 0 = у каждой еды своё ванильное время. Пиры и Exclude остаются со своим.", order: 3,
            acceptableValues: new AcceptableValueRange<float>(0f, 300f));
        _exclude = ConfigCategories.BindConfig(config, "Food", "Exclude", "",
            "EN: Comma-separated food prefab names that keep their own duration. Feasts are skipped anyway. " +
            "RU: Префабы еды через запятую, у которых длительность не меняется. Пиры пропускаются и так.", order: 4);
        _enabled.SettingChanged += (_, _) => Apply();
        _multiplier.SettingChanged += (_, _) => Apply();
        _baseMinutes.SettingChanged += (_, _) => Apply();
        _exclude.SettingChanged += (_, _) => Apply();
    }

    /// <summary>
    /// Sets every food's burn time from its base time. Feasts and excluded foods keep their
    /// base time. When the feature is off, every food gets its base time back.
    /// </summary>
    internal static void Apply()
    {
        // Does nothing until Bind has run and the ObjectDB exists.
        if (_enabled == null || ObjectDB.instance == null)
        {
            return;
        }
        var keep = FeastFoods();
        foreach (string name in (_exclude.Value ?? string.Empty).Split(','))
        {
            string trimmed = name.Trim();
            if (trimmed.Length > 0)
            {
                keep.Add(trimmed);
            }
        }
        // When disabled, a multiplier of 1 and no base make every target equal to its base time.
        float multiplier = _enabled.Value ? Math.Max(0.1f, _multiplier.Value) : 1f;
        // Minutes are turned into seconds. A result of 0 makes each food's own base time the
        // starting point.
        float baseSeconds = _enabled.Value ? Mathf.Clamp(_baseMinutes?.Value ?? 0f, 0f, 300f) * 60f : 0f;
        int changed = 0;
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop.ItemData.SharedData? shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            // Skips items without a burn time, and items that give no health, stamina or eitr,
            // since the && terms bind together.
            if (shared == null || shared.m_foodBurnTime <= 0f || shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f)
            {
                continue;
            }
            string name = prefab!.name;
            // A value we did not write is what the game (or another mod) set - it becomes the new base.
            if (!BaseTime.TryGetValue(name, out float baseTime) || !WrittenTime.TryGetValue(name, out float written) || !Mathf.Approximately(written, shared.m_foodBurnTime))
            {
                baseTime = shared.m_foodBurnTime;
                BaseTime[name] = baseTime;
            }
            // A base of 1200 s, BaseMinutes 30 and multiplier 1.5 give round(1800 × 1.5) = 2700 s.
            // With BaseMinutes 0, the result is 1800 s.
            float target = keep.Contains(name) || name.IndexOf("Feast", StringComparison.OrdinalIgnoreCase) >= 0 ? baseTime : Mathf.Round((baseSeconds > 0f ? baseSeconds : baseTime) * multiplier);
            if (!Mathf.Approximately(target, shared.m_foodBurnTime))
            {
                shared.m_foodBurnTime = target;
                changed++;
            }
            // The value is recorded even when it is unchanged, so the next call sees it as its
            // own.
            WrittenTime[name] = target;
        }
        if (changed > 0)
        {
            Plugin.Log.LogInfo($"Food: changed the duration of {changed} foods (base {(baseSeconds > 0f ? (baseSeconds / 60f) + " min" : "vanilla")}, x{multiplier}, {keep.Count} kept as they are)");
        }
    }

    /// <summary>
    /// Collects the names of every prefab with a Feast component and of its food item. The set is
    /// empty while ZNetScene is not loaded, which leaves only Apply's name check.
    /// </summary>
    private static HashSet<string> FeastFoods()
    {
        var feasts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ZNetScene.instance == null)
        {
            return feasts;
        }
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            Feast? feast = prefab != null ? prefab.GetComponent<Feast>() : null;
            if (feast == null)
            {
                continue;
            }
            feasts.Add(prefab!.name);
            if (feast.m_foodItem != null)
            {
                feasts.Add(feast.m_foodItem.gameObject.name);
            }
        }
        return feasts;
    }
}

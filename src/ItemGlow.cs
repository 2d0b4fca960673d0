using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

// Scales the aura of high-level gear to a configurable share of its vanilla strength; the
// colour still follows the level, and 100 percent leaves the game's behaviour untouched.
internal static class ItemGlow
{
    /// <summary>
    /// This can be null when the game field cannot be found; every user checks it and then leaves
    /// the game's behaviour alone.
    /// </summary>
    private static readonly AccessTools.FieldRef<ParticleIntensityScaler, int> LastLevel =
        Shared.FieldRef<ParticleIntensityScaler, int>("lastItemDropLevel");
    /// <summary>
    /// A weak table, so scalers that are destroyed drop their entry without explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<ParticleIntensityScaler, StrongBox<float>> Scaled = new();

    private static ConfigEntry<float> _percent;

    private static float Share => Mathf.Clamp(_percent?.Value ?? 50f, 0f, 100f) / 100f;

    internal static void Bind(ConfigFile config)
    {
        _percent = config.BindConfig("ForgeOfPotential", "GlowPercent", 50f,
            "EN: Strength of the aura that gear above level 4 gets, in percent of vanilla: 50 = half "
          + "(fewer, smaller, fainter sparks and dimmer light), 0 = none, 100 = vanilla. The color still "
          + "shows the level. Each player's own setting. RU: Сила ауры, которая появляется у "
          + "снаряжения выше 4-го уровня, в процентах от ванильной: 50 — вдвое слабее (меньше, мельче "
          + "и прозрачнее искры, тусклее свет), 0 — нет, 100 — как в ванили. Цвет по-прежнему "
          + "показывает уровень. Своя настройка у каждого игрока.", false, 20, new AcceptableValueRange<float>(0f, 100f), null, null);
        _percent.SettingChanged += (_, _) => ApplyToLoaded();
    }

    private static void ApplyToLoaded()
    {
        // The scalers keep their last quality, so a new share means recomputing them.
        if (LastLevel == null) return;
        foreach (var scaler in Object.FindObjectsByType<ParticleIntensityScaler>(FindObjectsSortMode.None))
        {
            var quality = LastLevel(scaler);
            if (quality <= 0) continue;
            // Setting -1 defeats SetQuality's same-quality early return, so the new share is
            // applied.
            LastLevel(scaler) = -1;
            scaler.SetQuality(quality);
        }
    }

    [HarmonyPatch(typeof(ParticleIntensityScaler), nameof(ParticleIntensityScaler.SetQuality))]
    private static class QualityPatch
    {
        // The game's SetQuality, with the strength share folded into the intensity it sets.
        private static bool Prefix(ParticleIntensityScaler __instance, int quality)
        {
            var share = Share;
            if (share >= 0.999f || LastLevel == null)
            {
                // Vanilla (or a build where the game's members are gone): drop own bookkeeping.
                Scaled.Remove(__instance);
                return true;
            }

            ref var last = ref LastLevel(__instance);
            // Mirrors the game's skip for an unchanged quality.
            if (quality == last) return false;

            if (quality <= __instance.maxQuality)
            {
                // At or below maxQuality there is no aura. The last level is left unchanged on
                // this path.
                __instance.intensity = 0f;
                Scaled.Remove(__instance);
            }
            else
            {
                last = quality;
                // Vanilla intensity times share. With maxQuality 4, quality 6, multiplier 0.5 and
                // share 0.5, this gives (1 + 1) * 0.5 = 1.
                __instance.intensity = (1f + (quality - __instance.maxQuality) * __instance.itemDropLevelMultiplier) * share;
                // Remove comes before Add because ConditionalWeakTable.Add throws on an existing
                // key.
                Scaled.Remove(__instance);
                Scaled.Add(__instance, new StrongBox<float>(share));
            }

            __instance.ApplyIntensity();
            return false;
        }
    }

    // The colour keys on the unscaled intensity, so the level still shows at any share.

    [HarmonyPatch(typeof(ParticleIntensityScaler), nameof(ParticleIntensityScaler.EvaluateIntensityColor))]
    private static class ColorPatch
    {
        private static void Prefix(ParticleIntensityScaler __instance, ref float intensity)
        {
            // The share is divided back out before the colour lookup. A share near 0 is skipped to
            // avoid dividing by zero.
            if (Scaled.TryGetValue(__instance, out var share) && share.Value > 0.001f)
                intensity /= share.Value;
        }
    }
}

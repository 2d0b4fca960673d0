/*
 * Adds two features. The first rewrites skill tooltips in the skills dialog: a Harmony prefix on
 * UITooltip.OnHoverStart finds which skill row is hovered, builds lines describing that skill's
 * current effect and its change per level, caches them, and writes them into the tooltip's private
 * text field before the tooltip shows it. The second throws the game's own Cinder fire sparks
 * around a point. The Cinder prefab is looked up lazily once. Sparks that may not start a fire get
 * a marker component, and a prefix on Cinder.OnHit makes those sparks vanish on impact instead of
 * running the game's hit logic.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Skill tooltip text, built from the hovered skill's level and, for bows and crossbows, the
    /// matching equipped weapon's timings.
    /// </summary>
    internal static class SkillTips {
        /// <summary>
        /// Private tooltip text field, reached by reflection; if it cannot be found, the hover
        /// prefix does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TooltipText = AccessTools.Field(typeof(UITooltip), "m_text");
        private static readonly System.Reflection.FieldInfo Elements = AccessTools.Field(typeof(SkillsDialog), "m_elements");
        /// <summary>
        /// Cache entries are never removed. Skills with no lines store null, so later hovers over
        /// them skip Build as well.
        /// </summary>
        private static readonly Dictionary<(Skills.SkillType skill, int level, int reload, int draw, bool russian), string> Cache = new();
        private static bool _fishingReady;
        private static float _fishMin, _fishMax;

        /// <summary>
        /// Counts the weapon only when its skill matches the hovered skill. Its times are rounded
        /// to milliseconds, so a 2.5 s reload keys as 2500, and the level is floored, so 37.8 keys
        /// as 37. The cached text is therefore built from the first level value seen within that
        /// whole level.
        /// </summary>
        private static (Skills.SkillType skill, int level, int reload, int draw, bool russian) Key(Skills.SkillType type, float level,
            ItemDrop.ItemData weapon, bool russian) {
            Attack attack = weapon != null && weapon.m_shared != null && weapon.m_shared.m_skillType == type ? weapon.m_shared.m_attack : null;
            int reload = attack != null ? Mathf.RoundToInt(attack.m_reloadTime * 1000f) : 0;
            int draw = attack != null ? Mathf.RoundToInt(attack.m_drawDurationMin * 1000f) : 0;
            return (type, Mathf.FloorToInt(level), reload, draw, russian);
        }

        // Finds which skill the element under the cursor belongs to, via the Elements list the dialog builds.
        private static bool TrySkill(UITooltip tip, out Skills.SkillType type, out float level) {
            // Defaults for the early false returns.
            type = (Skills.SkillType)0;
            level = 0f;
            Player player = Player.m_localPlayer;
            Skills skills = player != null ? player.GetSkills() : null;
            SkillsDialog dialog = tip.GetComponentInParent<SkillsDialog>();
            if (skills == null || dialog == null || Elements == null) {
                return false;
            }
            List<Skills.Skill> list = skills.GetSkillList();
            System.Collections.IList rows = Elements.GetValue(dialog) as System.Collections.IList;
            if (list == null || rows == null) {
                return false;
            }
            // The matched row's index is used directly as an index into GetSkillList, so this
            // relies on the dialog's rows being in that list's order.
            int index = -1;
            for (int i = 0; i < rows.Count; i++) {
                GameObject row = RowObject(rows[i]);
                if (row == null) {
                    continue;
                }
                // A row matches if it is the tooltip's object, contains it, or sits under it.
                if (row == tip.gameObject || tip.transform.IsChildOf(row.transform) || row.transform.IsChildOf(tip.transform)) {
                    index = i;
                    break;
                }
            }
            if (index < 0 || index >= list.Count || list[index] == null || list[index].m_info == null) {
                return false;
            }
            type = list[index].m_info.m_skill;
            // Clamped so that Build's factor stays within 0..1.
            level = Mathf.Clamp(player.GetSkillLevel(type), 0f, 100f);
            // A row that resolves to None still counts as no skill.
            return type != Skills.SkillType.None;
        }

        /// <summary>
        /// The element list may hold GameObjects or Components; anything else yields null and is
        /// skipped.
        /// </summary>
        private static GameObject RowObject(object element) {
            if (element is GameObject go) {
                return go;
            }
            return element is Component component ? component.gameObject : null;
        }

        /// <summary>
        /// Each matching block adds one line, and null is returned when none match. With factor =
        /// level/100, a weapon skill at level 50 shows damage 0.4+0.6·0.5 = 70% with +0.6 per
        /// level, and stamina 1−0.33·0.5 = 83.5% with −0.33 per level.
        /// </summary>
        private static string Build(Skills.SkillType type, float level, Player player, bool russian) {
            float factor = Mathf.Clamp01(level / 100f);
            // The Russian culture gives a comma as the decimal separator.
            CultureInfo culture = russian ? CultureInfo.GetCultureInfo("ru-RU") : CultureInfo.InvariantCulture;
            List<string> lines = new(4);
            ItemDrop.ItemData weapon = MatchingWeapon(player, type);

            if (IsWeapon(type)) {
                AddPercent(lines, russian, "Урон", "Damage", (0.4f + 0.6f * factor) * 100f, 0.6f, culture);
            }
            if (type == Skills.SkillType.Bows) {
                AddDraw(lines, russian, factor, weapon, culture);
            }
            if (type == Skills.SkillType.Crossbows) {
                AddReload(lines, russian, factor, weapon, culture);
            }
            // Magic skills show an Eitr line in place of the weapon Stamina line.
            if (type == Skills.SkillType.ElementalMagic || type == Skills.SkillType.BloodMagic) {
                AddPercent(lines, russian, "Эйтр", "Eitr", (1f - 0.33f * factor) * 100f, -0.33f, culture);
            } else if (IsWeapon(type)) {
                AddPercent(lines, russian, "Выносливость", "Stamina", (1f - 0.33f * factor) * 100f, -0.33f, culture);
            } else if (type == Skills.SkillType.Run || type == Skills.SkillType.Dodge ||
                       type == Skills.SkillType.Ride || type == Skills.SkillType.Crafting) {
                // Lerp from 100% to 50%: at level 50 this shows 75%, dropping 0.5 per level.
                AddPercent(lines, russian, "Выносливость", "Stamina", Mathf.Lerp(1f, 0.5f, factor) * 100f, -0.5f, culture);
            }
            if (type == Skills.SkillType.Run) {
                AddPercent(lines, russian, "Скорость", "Speed", (1f + 0.25f * factor) * 100f, 0.25f, culture);
            }
            if (type == Skills.SkillType.Blocking) {
                AddPercent(lines, russian, "Блок", "Block", (1f + 0.5f * factor) * 100f, 0.5f, culture);
            }
            if (type == Skills.SkillType.Jump) {
                AddPercent(lines, russian, "Сила", "Force", (1f + 0.4f * factor) * 100f, 0.4f, culture);
            }
            if (type == Skills.SkillType.Sneak) {
                AddSneak(lines, russian, level, factor, culture);
            }
            if (type == Skills.SkillType.Swim) {
                AddSpan(lines, russian, "Выносливость", "Stamina", player, "m_swimStaminaDrainMinSkill", "m_swimStaminaDrainMaxSkill", factor, culture);
            }

            if (type == Skills.SkillType.Fishing) {
                EnsureFishing();
                if (_fishingReady) {
                    AddSpanValues(lines, russian, "Выносливость", "Stamina", _fishMin, _fishMax, factor, culture);
                }
            }

            if (type == Skills.SkillType.Farming) {
                // Zero at level 0, rising one point per level, so level 30 shows 30%.
                AddPercent(lines, russian, "Радиус сбора", "Harvest radius", factor * 100f, 1f, culture);
            }
            if (type == Skills.SkillType.Cooking) {
                AddPercent(lines, russian, "Добавка", "Bonus chance", factor * 100f, 1f, culture);
            }
            // Sailing's value may equal None, and that case is excluded here. With a bonus of 20
            // at level 50, this shows 110% and +0.2 per level.
            if (type == Sailing.Skill && type != Skills.SkillType.None) {
                float bonus = Sailing.SpeedBonusAt100;
                AddPercent(lines, russian, "Скорость корабля", "Ship speed", 100f + bonus * factor, bonus / 100f, culture);
            }

            return lines.Count == 0 ? null : string.Join("\n", lines);
        }

        /// <summary>
        /// The sneak stamina curve is not linear, so its per-level step is the real difference to
        /// the next level, or from 99 to 100 at the top. At level 0 the value is 100 and level 1
        /// gives 92.5, a step of −7.5. At level 100 the step is 25 − 25.38 ≈ −0.38.
        /// </summary>
        private static void AddSneak(List<string> lines, bool russian, float level, float factor, CultureInfo culture) {
            float current = SneakStamina(level);
            float fromLevel = level >= 100f ? 99f : level;
            float next = SneakStamina(level >= 100f ? 100f : Mathf.Min(100f, level + 1f));
            AddPercent(lines, russian, "Выносливость", "Stamina", current, next - SneakStamina(fromLevel), culture);
            AddPercent(lines, russian, "Заметность", "Visibility", (1f - 0.6f * factor) * 100f, -0.6f, culture);
        }

        /// <summary>
        /// Square-root curve from 100 down to 25: level 25 gives sqrt 0.5, so 62.5.
        /// </summary>
        private static float SneakStamina(float level) {
            float factor = Mathf.Clamp01(level / 100f);
            return Mathf.Lerp(1f, 0.25f, Mathf.Sqrt(factor)) * 100f;
        }

        /// <summary>
        /// With a matching bow, draw time falls from its minimum to 20% of that at level 100, which
        /// is −0.8% of the base per level. A 2 s draw at level 50 shows 1.2 s with −0.016 s per
        /// level. Without one, the line falls back to percent.
        /// </summary>
        private static void AddDraw(List<string> lines, bool russian, float factor, ItemDrop.ItemData weapon, CultureInfo culture) {
            Attack attack = weapon != null ? weapon.m_shared?.m_attack : null;
            if (attack != null && attack.m_bowDraw && attack.m_drawDurationMin > 0.01f) {
                // from the weapon equipped now.
                float current = Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, factor);
                float step = attack.m_drawDurationMin * -0.008f;
                AddSeconds(lines, russian, "Натяжение", "Draw", current, step, culture);
                return;
            }
            AddPercent(lines, russian, "Натяжение", "Draw", Mathf.Lerp(100f, 20f, factor), -0.8f, culture);
        }

        /// <summary>
        /// Reload falls to half at level 100. A 3 s reload at level 40 shows 2.4 s with −0.015 s
        /// per level.
        /// </summary>
        private static void AddReload(List<string> lines, bool russian, float factor, ItemDrop.ItemData weapon, CultureInfo culture) {
            Attack attack = weapon != null ? weapon.m_shared?.m_attack : null;
            if (attack != null && attack.m_reloadTime > 0.01f) {
                float current = Mathf.Lerp(attack.m_reloadTime, attack.m_reloadTime * 0.5f, factor);
                float step = attack.m_reloadTime * -0.005f;
                AddSeconds(lines, russian, "Перезарядка", "Reload", current, step, culture);
                return;
            }
            AddPercent(lines, russian, "Перезарядка", "Reload", Mathf.Lerp(100f, 50f, factor), -0.5f, culture);
        }

        /// <summary>
        /// Reads both endpoints by field name from the player. A missing field reads as 0, and
        /// AddSpanValues then adds no line.
        /// </summary>
        private static void AddSpan(List<string> lines, bool russian, string ru, string en, UnityEngine.Object source,
            string minName, string maxName, float factor, CultureInfo culture) {
            float min = Field(source, minName);
            float max = Field(source, maxName);
            AddSpanValues(lines, russian, ru, en, min, max, factor, culture);
        }

        /// <summary>
        /// Shows the current value as a percent of the level-0 value. With min 10, max 5 and level
        /// 40 the lerp gives 8, shown as 80%, and the step (5−10)/10 = −0.5 is the percent change
        /// per level. A min near zero would divide by zero, so it adds nothing.
        /// </summary>
        private static void AddSpanValues(List<string> lines, bool russian, string ru, string en, float min, float max, float factor, CultureInfo culture) {
            if (min <= 0.001f) {
                return;
            }
            float current = Mathf.Lerp(min, max, factor) / min * 100f;
            float step = (max - min) / min;
            AddPercent(lines, russian, ru, en, current, step, culture);
        }

        /// <summary>
        /// Null unless the held weapon uses this skill.
        /// </summary>
        private static ItemDrop.ItemData MatchingWeapon(Player player, Skills.SkillType type) {
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            return weapon?.m_shared == null || weapon.m_shared.m_skillType != type ? null : weapon;
        }

        private static bool IsWeapon(Skills.SkillType type) =>
            type is Skills.SkillType.Swords or Skills.SkillType.Knives or Skills.SkillType.Clubs or Skills.SkillType.Polearms
                or Skills.SkillType.Spears or Skills.SkillType.Axes or Skills.SkillType.Bows or Skills.SkillType.Crossbows
                or Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic or Skills.SkillType.Unarmed
                or Skills.SkillType.Pickaxes or Skills.SkillType.WoodCutting;

        /// <summary>
        /// Reads both hooked-stamina values off the FishingFloat prefab, which is looked up by
        /// name. If they are not found, readiness stays false and the lookup is retried on the next
        /// build.
        /// </summary>
        private static void EnsureFishing() {
            if (_fishingReady || ZNetScene.instance == null) {
                return;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab("FishingFloat");
            Component fishing = prefab != null ? prefab.GetComponent("FishingFloat") : null;
            _fishMin = Field(fishing, "m_hookedStaminaPerSec");
            _fishMax = Field(fishing, "m_hookedStaminaPerSecMaxSkill");
            _fishingReady = _fishMin > 0.001f;
        }

        /// <summary>
        /// Yields 0 for a null source, a missing field or a non-float value.
        /// </summary>
        private static float Field(object source, string name) {
            if (source == null) {
                return 0f;
            }
            System.Reflection.FieldInfo field = AccessTools.Field(source.GetType(), name);
            return field?.GetValue(source) is float value ? value : 0f;
        }

        // "Name: X%. Per level: +Y%", formatted in the chosen language's culture.
        private static void AddPercent(List<string> lines, bool russian, string ru, string en, float now,
            float perLevel, CultureInfo culture) {
            // One decimal for the current value. The per-level value always carries a sign, with
            // zero shown as "+0".
            string name = russian ? ru : en;
            string label = russian ? "За уровень: " : "Per level: ";
            lines.Add(name + ": " + now.ToString("0.#", culture) + "%. " + label + perLevel.ToString("+0.##;-0.##", culture) + "%");
        }

        // Durations (draw / reload): times in seconds, not percent points.
        private static void AddSeconds(List<string> lines, bool russian, string ru, string en, float now,
            float perLevel, CultureInfo culture) {
            string name = russian ? ru : en;
            string seconds = russian ? " с" : " s";
            string label = russian ? "За уровень: " : "Per level: ";
            lines.Add(name + ": " + now.ToString("0.##", culture) + seconds + ". " + label +
                perLevel.ToString("+0.###;-0.###", culture) + seconds);
        }

        [HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
        private static class HoverPatch
        {
            /// <summary>
            /// Runs before OnHoverStart, so the replaced text is what appears. A null or empty
            /// result leaves the original text in place.
            /// </summary>
            private static void Prefix(UITooltip __instance) {
                if (__instance == null || TooltipText == null || Player.m_localPlayer == null) {
                    return;
                }
                if (!TrySkill(__instance, out Skills.SkillType skill, out float level)) {
                    return;
                }
                bool russian = Shared.IsRussian();
                // The equipped weapon only feeds the key here; Build looks it up again through
                // MatchingWeapon.
                ItemDrop.ItemData weapon = Player.m_localPlayer.GetCurrentWeapon();
                var key = Key(skill, level, weapon, russian);
                if (!Cache.TryGetValue(key, out string built)) {
                    built = Build(skill, level, Player.m_localPlayer, russian);
                    Cache[key] = built;
                }
                if (!string.IsNullOrEmpty(built)) {
                    TooltipText.SetValue(__instance, built);
                }
            }
        }
    }
    /// <summary>
    /// Fire sparks thrown from a point, using the game's Cinder prefab.
    /// </summary>
    internal static class Sparks {
        private static GameObject _prefab;
        private static bool _searched;
        /// <summary>
        /// If the field cannot be bound, marked sparks fall back to the game's normal hit logic.
        /// </summary>
        private static readonly AccessTools.FieldRef<Cinder, bool> HaveHit =
            Shared.FieldRef<Cinder, bool>("m_haveHit");

        /// <summary>
        /// Normalises the counts first: min 3 with max 1 becomes max 3, so three sparks are thrown.
        /// The integer Random.Range excludes its upper bound, hence max + 1.
        /// </summary>
        internal static void Throw(Vector3 center, int min, int max, float radius, float speedPercent,
            float minAngle = 12f, float maxAngle = 78f) {
            min = Mathf.Max(0, min);
            max = Mathf.Max(min, max);
            if (max <= 0 || radius <= 0f) {
                return;
            }
            GameObject cinder = Prefab();
            if (cinder == null) {
                return;
            }
            int count = UnityEngine.Random.Range(min, max + 1);
            // Whether sparks may ignite is decided once, at the centre, for the whole throw.
            bool canIgnite = CanIgnite(center);

            // Every spark is the game's own Cinder, spawned 0.6 m above the centre. Its gravity
            // scales with the square of the speed factor while the launch velocity scales with
            // the factor itself, so the landing distance stays within `radius` at any speed.
            float speed = Mathf.Clamp(speedPercent, 10f, 200f) / 100f;
            Vector3 origin = center + Vector3.up * 0.6f;
            // The angles are kept between 5° and 85° so that sin(2θ) stays well above zero in the
            // speed formula.
            minAngle = Mathf.Clamp(minAngle, 5f, 85f);
            maxAngle = Mathf.Clamp(maxAngle, minAngle, 85f);
            for (int i = 0; i < count; i++) {
                GameObject spawned = UnityEngine.Object.Instantiate(cinder, origin, Quaternion.identity);
                Cinder spark = spawned.GetComponent<Cinder>();
                if (spark == null) {
                    continue;
                }
                // Launch speed needed to land at a random part of `radius` under the Cinder's own gravity.
                float reference = Mathf.Max(2f, spark.m_gravity);
                float launchAngle = UnityEngine.Random.Range(minAngle, maxAngle) * Mathf.Deg2Rad;
                float needed = Mathf.Sqrt(radius * UnityEngine.Random.Range(0.15f, 1f)
                    * reference / Mathf.Sin(2f * launchAngle));
                Vector3 heading = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                // No drag, so the ballistic formula above holds.
                spark.m_drag = 0f;
                spark.m_gravity = reference * speed * speed;
                if (!canIgnite) {
                    // The marker is added before Setup, so it is already there when the spark
                    // hits.
                    spawned.AddComponent<Harmless>();
                }
                Vector3 launchVelocity = (heading * Mathf.Cos(launchAngle)
                    + Vector3.up * Mathf.Sin(launchAngle)) * (needed * speed);
                // The spread value passed on is one lower when the spark may ignite, and 0 for a
                // harmless one.
                spark.Setup(launchVelocity, canIgnite ? Mathf.Max(0, spark.m_spread - 1) : 0);
            }
        }

        // A spark may start a fire only outside a shield, and there only in the ashlands or
        // while the world's fire key is set.
        private static bool CanIgnite(Vector3 point) {
            // A shield outranks both the biome and the world key.
            if (ShieldGenerator.IsInsideShield(point)) {
                return false;
            }
            if (WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(point) == Heightmap.Biome.AshLands) {
                return true;
            }
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.Fire);
        }

        /// <summary>
        /// The search runs once; _searched stops repeated scans even when nothing is found. If the
        /// scene is not loaded yet, the method returns before marking, so a later call retries. The
        /// search tries the fire_pit's CinderSpawner prefab first, then the first prefab in the
        /// scene list that carries a Cinder.
        /// </summary>
        private static GameObject Prefab() {
            if (_prefab != null || _searched || ZNetScene.instance == null) {
                return _prefab;
            }
            _searched = true;
            GameObject fire = ZNetScene.instance.GetPrefab("fire_pit");
            CinderSpawner template = fire != null ? fire.GetComponentInChildren<CinderSpawner>(true) : null;
            if (template != null && template.m_cinderPrefab != null && template.m_cinderPrefab.GetComponent<Cinder>() != null) {
                _prefab = template.m_cinderPrefab;
            } else {
                foreach (GameObject candidate in ZNetScene.instance.m_prefabs) {
                    if (candidate != null && candidate.GetComponent<Cinder>() != null) {
                        _prefab = candidate;
                        break;
                    }
                }
            }
            if (_prefab == null) {
                Shared.Log.LogWarning("QUAVETO: no fire spark (Cinder) prefab found; sparks are off.");
            } else {
                Cinder cinder = _prefab.GetComponent<Cinder>();
                Shared.Log.LogInfo("QUAVETO: fire sparks use " + _prefab.name + " (the game's fall " + cinder.m_gravity
                    + ", drag " + cinder.m_drag + ", wind " + cinder.m_windStrength
                    + ", campfire throw speed " + (template != null ? template.m_cinderVel.ToString() : "?") + ").");
            }
            return _prefab;
        }

        /// <summary>Marks a spark that may not start a fire.</summary>
        private sealed class Harmless : MonoBehaviour { }

        [HarmonyPatch(typeof(Cinder), "OnHit")]
        private static class HarmlessPatch {
            /// <summary>
            /// Unmarked sparks run the original OnHit. Marked ones play their hit effect, set the
            /// hit flag, stop at the hit point and call DestroyNow after 0.25 s, then every second.
            /// Returning false skips the game's handler, which would otherwise be able to start a
            /// fire.
            /// </summary>
            private static bool Prefix(Cinder __instance, Vector3 point) {
                if (__instance.GetComponent<Harmless>() == null || HaveHit == null) {
                    return true;
                }
                __instance.m_hitEffects?.Create(point, Quaternion.identity);
                HaveHit(__instance) = true;
                __instance.transform.position = point;
                __instance.InvokeRepeating("DestroyNow", 0.25f, 1f);
                return false;
            }
        }
    }
}

using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// EN: The Explorer skill. Moving trains it (on foot, at a run or walking, or while
    /// riding or aboard a ship), and it opens the map farther around you and brightens your
    /// wisp light, with gems stacking on top. RU: Навык «Исследователь». Движение прокачивает
    /// навык (пешком — шагом или бегом, в седле или на корабле); он открывает карту дальше
    /// вокруг вас и разгоняет светлячка, а кристаллы добавляют ещё.
    /// </summary>
    internal static class Explorer
    {
        private const string Identifier = "quaveto.explorer";
        private const string Section = "Explorer";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _foot;
        private static ConfigEntry<float> _mount;
        private static ConfigEntry<float> _wisp;
        private static ConfigEntry<float> _runXp;
        private static ConfigEntry<float> _walkXp;
        private static ConfigEntry<float> _mountXp;

        private const float MinSpeed = 1f;
        private const float RunSpeed = 5f;

        private static SkillConfig _config;
        internal static Skills.SkillType Skill = Skills.SkillType.None;

        private static float _timer;
        private static Vector3 _lastPosition;
        private static bool _hasPosition;

        private static readonly (string key, string english, string russian)[] Texts =
        {
            ("skill_quaveto_explorer", "Explorer",
                "Исследователь"),
            ("skill_quaveto_explorer_desc",
                "The map opens farther around you: up to twice as far on foot and four times on a ship or in the saddle at 100; your wisp light reaches twice as far. Grows while you move.",
                "Карта открывается дальше вокруг вас: на 100 — вдвое дальше пешком и вчетверо на корабле или в седле; светлячок светит вдвое дальше. Растёт в движении."),
        };

        /// <summary>
        /// Counts as enabled before Bind has run, so the getters fall back to their defaults.
        /// </summary>
        private static bool Enabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// EN: Extra map-reveal share on foot at skill level 100. RU: Доля на 100-м уровне пешком.
        /// </summary>
        internal static float FootPercent => Enabled
            ? Mathf.Clamp(_foot?.Value ?? 100f, 0f, 1000f) : 0f;

        /// <summary>
        /// EN: Extra map-reveal share aboard or in the saddle at skill level 100.
        /// RU: Доля на 100-м уровне на корабле и в седле.
        /// </summary>
        internal static float MountPercent => Enabled
            ? Mathf.Clamp(_mount?.Value ?? 300f, 0f, 1000f) : 0f;

        /// <summary>
        /// EN: Extra wisp-light radius at skill level 100. RU: Доля радиуса светлячка на 100-м уровне.
        /// </summary>
        internal static float WispPercent => Enabled
            ? Mathf.Clamp(_wisp?.Value ?? 100f, 0f, 1000f) : 0f;

        /// <summary>
        /// EN: Reads the options, registers the skill through Jotunn, and labels it in the
        /// Russian build. RU: Читает параметры, регистрирует навык и даёт ему русское имя.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            int order = 1;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: When true, the Explorer skill works: moving trains it, and it opens the map farther and makes your wisp light reach farther. False: the skill stays in the list, gives and gains nothing, and the map opens as in the game (turn it off if another map-radius mod is used). The server value wins. RU: Если true, работает навык «Исследователь»: он растёт в движении, открывает карту дальше и увеличивает радиус светлячка. False — навык остаётся в списке, но ничего не даёт и не растёт, а карта открывается как в игре (выключите, если стоит другой мод на радиус карты). Решает сервер.",
                true, order++);
            _foot = ConfigCategories.BindConfig(config, Section, "FootPercent", 100f,
                "EN: Percent more map reveal radius on foot at skill level 100; each level gives a hundredth of it (100: twice the game's radius at 100). RU: На сколько процентов больше радиус открытия карты пешком на 100-м уровне навыка; каждый уровень даёт сотую часть (100 — вдвое больше игрового на 100-м).",
                true, order++, new AcceptableValueRange<float>(0f, 1000f));
            _mount = ConfigCategories.BindConfig(config, Section, "MountPercent", 300f,
                "EN: Percent more map reveal radius on a ship (at the helm or aboard) or in the saddle at skill level 100 (300: four times the game's radius at 100). RU: На сколько процентов больше радиус открытия карты на корабле (у руля или на борту) или в седле на 100-м уровне навыка (300 — вчетверо больше игрового на 100-м).",
                true, order++, new AcceptableValueRange<float>(0f, 1000f));
            _wisp = ConfigCategories.BindConfig(config, Section, "WispPercent", 100f,
                "EN: Percent more radius of your wisp light (it clears the Mistlands' mist) at skill level 100 (100: twice at 100). RU: На сколько процентов больше радиус вашего светлячка (разгоняет туман Туманных земель) на 100-м уровне навыка (100 — вдвое на 100-м).",
                true, order++, new AcceptableValueRange<float>(0f, 1000f));
            _runXp = ConfigCategories.BindConfig(config, Section, "RunXp", 1f,
                "EN: Skill experience for every second on foot at a run (the game's Run skill gives 1). RU: Опыт навыка за каждую секунду бега пешком (навык «Бег» в игре получает 1).",
                true, order++, new AcceptableValueRange<float>(0f, 10f));
            _walkXp = ConfigCategories.BindConfig(config, Section, "WalkXp", 0.5f,
                "EN: Skill experience for every second on foot at a walk. RU: Опыт навыка за каждую секунду пешком шагом.",
                true, order++, new AcceptableValueRange<float>(0f, 10f));
            _mountXp = ConfigCategories.BindConfig(config, Section, "MountXp", 1f,
                "EN: Skill experience for every second on a moving ship or a moving saddled beast. RU: Опыт навыка за каждую секунду на идущем корабле или на идущем осёдланном звере.",
                true, order++, new AcceptableValueRange<float>(0f, 10f));

            Shared.AddTexts(Texts);

            try
            {
                _config = new SkillConfig
                {
                    Identifier = Identifier,
                    Name = "$skill_quaveto_explorer",
                    Description = "$skill_quaveto_explorer_desc",
                    IncreaseStep = 1f,
                };
                Skill = SkillManager.Instance.AddSkill(_config);
                // Adds the Russian label under a key built from the skill's numeric id. Invariant
                // culture keeps the digits free of locale formatting.
                Shared.AddText("skill_" + ((int)Skill).ToString(CultureInfo.InvariantCulture), Section,
                    "Исследователь");
            }
            catch (Exception error)
            {
                // Reset to None so every use of the skill stays inert. SkillOf then returns 0, and
                // the movement patch returns early.
                Skill = Skills.SkillType.None;
                Shared.Log.LogError("QUAVETO: the Explorer skill failed. " + error.Message);
            }
        }

        /// <summary>
        /// EN: Takes the cartography table's icon; runs once prefabs are ready.
        /// RU: Берёт иконку стола картографа; вызывается, когда префабы готовы.
        /// </summary>
        internal static void Register()
        {
            // Runs at most once with effect. It does nothing if Bind failed, or once an icon is
            // set.
            if (_config == null || _config.Icon != null || PrefabManager.Instance == null)
            {
                return;
            }
            Sprite icon = PrefabManager.Instance.GetPrefab("piece_cartographytable")
                ?.GetComponent<Piece>()?.m_icon;
            // The fallback icon is used when the table prefab or its icon cannot be found.
            _config.Icon = icon != null ? icon : Abilities.LoadIcon("item_loxpack");
        }

        private static float SkillOf(Player player)
        {
            // Clamped to 0..1 so the percent options mean exactly their value at level 100. With
            // no registered skill the share is 0.
            return player != null && Skill != Skills.SkillType.None
                ? Mathf.Clamp01(player.GetSkillFactor(Skill)) : 0f;
        }

        private static bool Mounted(Player player)
        {
            return player != null && (player.IsRiding() || Plugin.IsLocalPlayerOnShip());
        }

        /// <summary>
        /// EN: The multiplier for the map-reveal radius right now: 1, plus the foot share on
        /// foot or the mount share aboard or in the saddle, times the learned skill level.
        /// RU: Множитель радиуса открытия карты сейчас: 1 плюс доля пешком или доля на корабле
        /// и в седле, умноженная на изученный уровень навыка.
        /// </summary>
        internal static float MapFactor()
        {
            Player player = Player.m_localPlayer;
            if (!Enabled || player == null)
            {
                return 1f;
            }
            float percent = Mounted(player) ? MountPercent : FootPercent;
            // Example: FootPercent 100 at skill factor 0.5 gives 1.5. MountPercent 300 at full
            // skill gives 4.
            return 1f + percent / 100f * SkillOf(player);
        }

        /// <summary>
        /// EN: The wisp light's radius multiplier for a player: WispPercent at skill 100 and the
        /// gems' share on top; no skill and no gems leave it at 1. RU: Множитель радиуса света
        /// светлячка для игрока: на 100-м уровне навыка WispPercent и сверху доля кристаллов;
        /// без навыка и кристаллов — 1.
        /// </summary>
        private static float WispFactor(Player player)
        {
            // Only the skill share depends on Enabled. The gems' share still applies when the
            // skill is switched off.
            float skill = Enabled ? WispPercent / 100f * SkillOf(player) : 0f;
            return 1f + skill + Gems.WispPercent(player) / 100f;
        }

        /// <summary>
        /// EN: Trains the skill from real movement: once a second the horizontal speed is
        /// measured, and on foot it earns the run or walk rate, on a ship or a saddled beast
        /// the mount rate. RU: Прокачивает навык по настоящему движению: раз в секунду
        /// измеряется скорость, и пешком начисляется опыт бега или шага, на корабле или
        /// осёдланном звере — опыт езды.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class MovePatch
        {
            private static void Postfix(Player __instance)
            {
                // Player.Update runs for every player, but only the local one is tracked and
                // trained.
                if (__instance != Player.m_localPlayer || !Enabled
                    || Skill == Skills.SkillType.None)
                {
                    return;
                }

                _timer += Time.deltaTime;
                if (_timer < 1f)
                {
                    return;
                }
                float seconds = _timer;
                _timer = 0f;

                Vector3 position = __instance.transform.position;
                // The first sample only records a position, because there is nothing yet to
                // compare against.
                if (_hasPosition && !__instance.IsDead() && !__instance.IsTeleporting())
                {
                    Vector3 delta = position - _lastPosition;
                    // Only horizontal travel counts, so falling or climbing does not add speed.
                    delta.y = 0f;
                    // The real elapsed time is used, not 1, so a late sample does not inflate the
                    // speed. Example: 6 units in 1.2 s gives 5, which is the run rate.
                    float speed = delta.magnitude / seconds;
                    // Under 1 unit per second counts as standing. 60 or more is treated as a jump
                    // in position rather than movement and earns nothing.
                    if (speed >= MinSpeed && speed < 60f)
                    {
                        // Riding or being on a ship is checked first, so the mount rate applies at
                        // any speed and the run threshold only matters on foot.
                        float xp = Mounted(__instance) ? (_mountXp?.Value ?? 1f)
                            : speed >= RunSpeed ? (_runXp?.Value ?? 1f) : (_walkXp?.Value ?? 0.5f);
                        if (xp > 0f)
                        {
                            // Each sample is credited for at most 2 seconds, so a long stall such
                            // as loading does not pay out a large lump. At rate 1, 1.02 s earns
                            // 1.02 and 5 s earns 2.
                            __instance.RaiseSkill(Skill,
                                Mathf.Clamp(xp, 0f, 10f) * Mathf.Min(seconds, 2f));
                        }
                    }
                }

                // The position is stored even when the sample was skipped. This way, a death or
                // teleport jump is not measured as movement in the next sample.
                _lastPosition = position;
                _hasPosition = true;
            }
        }

        /// <summary>
        /// EN: Scales the local player's wisp light: the ball's own values are cached the
        /// first time (the ball is recreated for each wisp), and both the mist-clearing field
        /// and the actual light are rewritten from them whenever the multiplier changes.
        /// RU: Меняет радиус света своего светлячка: исходные значения шара запоминаются
        /// при первом обновлении (шар создаётся заново для каждого светлячка), а поле,
        /// разгоняющее туман, и сам свет пересчитываются из них при смене множителя.
        /// </summary>
        private sealed class WispBase : MonoBehaviour
        {
            internal Demister Demister;
            internal Light Lamp;
            internal float Field;
            internal float Light;
            internal float Applied = -1f;
        }

        [HarmonyPatch(typeof(SE_Demister), "UpdateStatusEffect")]
        private static class WispPatch
        {
            private static void Postfix(Character ___m_character, GameObject ___m_ballInstance)
            {
                if (___m_ballInstance == null || ___m_character == null
                    || ___m_character != Player.m_localPlayer)
                {
                    return;
                }
                // The state lives on the ball itself, so a recreated ball has no WispBase and
                // caches its own base values afresh.
                WispBase state = ___m_ballInstance.GetComponent<WispBase>();
                if (state == null)
                {
                    Demister demister = ___m_ballInstance.GetComponentInChildren<Demister>();
                    if (demister == null || demister.m_forceField == null)
                    {
                        return;
                    }
                    state = ___m_ballInstance.AddComponent<WispBase>();
                    state.Demister = demister;
                    state.Lamp = ___m_ballInstance.GetComponentInChildren<Light>();
                    state.Field = demister.m_forceField.endRange;
                    // A range of 0 means there is no Light, and the lamp is then left untouched.
                    state.Light = state.Lamp != null ? state.Lamp.range : 0f;
                }
                Demister demisterOf = state.Demister;
                Light lamp = state.Lamp;
                // The cached demister can be gone after caching, so it is checked on every update.
                if (demisterOf == null || demisterOf.m_forceField == null)
                {
                    return;
                }
                float factor = WispFactor(___m_character as Player);
                // Applied starts at -1, so the first update on a new ball always writes. After
                // that the radii are only rewritten when the multiplier moves by at least 0.001,
                // not every frame.
                if (Mathf.Abs(state.Applied - factor) < 0.001f)
                {
                    return;
                }
                state.Applied = factor;
                // Always scaled from the cached base values, never from the current ones, so
                // changes do not compound. A field of 6 at factor 1.5 becomes 9, and a later
                // factor of 2 gives 12, not 18.
                demisterOf.m_forceField.endRange = state.Field * factor;
                if (lamp != null && state.Light > 0f)
                {
                    lamp.range = state.Light * factor;
                }
            }
        }
    }
}

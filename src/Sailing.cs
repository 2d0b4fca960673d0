using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// The sailing skill: local training while steering, a level published on the player's ZDO, and
    /// a per-frame speed boost applied on the ship owner's copy.
    /// </summary>
    internal static class Sailing
    {
        private const string Identifier = "quaveto.sailing";
        /// <summary>
        /// ZDO key for the published level; every client must hash the same string to read what the
        /// driver wrote.
        /// </summary>
        private static readonly int FactorKey = "quaveto_sailing".GetStableHashCode();
        private static readonly AccessTools.FieldRef<Character, ZNetView> NView =
            Shared.FieldRef<Character, ZNetView>("m_nview");

        // Horizontal speed, in metres a second, below which a steered ship
        // counts as standing still.
        private const float MinSpeed = 1f;

        private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
        private static BepInEx.Configuration.ConfigEntry<float> _maxBonus;
        private static BepInEx.Configuration.ConfigEntry<float> _gain;
        internal static Skills.SkillType Skill = (Skills.SkillType)0;
        private static SkillConfig _config;
        private static float _timer;
        private static Vector3 _lastPosition;
        private static bool _hasPosition;

        // The level published on the local player's ZDO, so other clients can
        // read the level of a driver who is not their own player.
        private static Player _writtenFor;
        /// <summary>
        /// Starts below any clamped level, so the first Publish always writes.
        /// </summary>
        private static float _written = -1f;

        // The driver's share of the bonus, looked up once per half second: the
        // speed patch runs every frame, several ships included, and a ZDO read
        // is not free.
        private static Ship _cachedShip;
        /// <summary>
        /// Time.time after which the cached factor for _cachedShip is looked up again.
        /// </summary>
        private static float _cachedUntil;
        private static float _cachedFactor = 1f;

        private static readonly (string, string, string)[] Texts = new[]
        {
            ("skill_quaveto_sailing", "Sailing", "Мореплаватель"),
            ("skill_quaveto_sailing_desc",
                "Ships you steer go faster: +0.5% top speed a level, +50% at 100. Grows while you steer a moving ship.",
                "Корабли под вашим управлением идут быстрее: +0,5% к скорости за уровень, +50% на 100-м. Растёт, пока вы правите идущим кораблём."),
        };

        /// <summary>
        /// Counts as on before Bind has run.
        /// </summary>
        private static bool Enabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// Clamped again here because the server value may lie outside the bound range; 50 gives a
        /// factor of 1.5 at level 100.
        /// </summary>
        private static float MaxBonus => Mathf.Clamp(_maxBonus?.Value ?? 50f, 0f, 200f);

        /// <summary>Percent more top speed at skill level 100, or 0 while the skill is turned off.</summary>
        internal static float SpeedBonusAt100 => Enabled ? MaxBonus : 0f;

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig<bool>(config, "Sailing", "Enabled", true,
                "EN: When true, the Sailing skill works: steering a moving ship trains it, and the ships you steer go faster, up to MaxSpeedBonus at level 100. False: the skill stays in the list but gives and gains nothing. The server value wins. RU: Если true, работает навык «Мореплаватель»: он растёт, пока вы правите идущим кораблём, а корабли под вашим управлением идут быстрее, до MaxSpeedBonus на 100-м уровне. False — навык остаётся в списке, но ничего не даёт и не растёт. Решает сервер.",
                true, 1, null, null, null);
            _maxBonus = ConfigCategories.BindConfig<float>(config, "Sailing", "MaxSpeedBonus", 50f,
                "EN: Percent more top speed (sail and oars) at skill level 100; each level gives a hundredth of it, so 50 is +0.5% a level, +25% at level 50. RU: На сколько процентов выше наибольшая скорость корабля (под парусом и на вёслах) на 100-м уровне навыка; каждый уровень даёт сотую часть, так что 50 — это +0,5% за уровень, +25% на 50-м.",
                true, 2, new AcceptableValueRange<float>(0f, 200f), null, null);
            _gain = ConfigCategories.BindConfig<float>(config, "Sailing", "SkillGain", 1f,
                "EN: Skill experience for every second at the helm of a moving ship (times the world's skill gain and the rested bonus, like every skill). 1 takes about 5.6 hours at the helm from 0 to 100. RU: Опыт навыка за каждую секунду у руля идущего корабля (умножается на скорость роста навыков мира и бонус отдыха, как у всех навыков). При 1 от 0 до 100 — примерно 5,6 часа у руля.",
                true, 3, new AcceptableValueRange<float>(0f, 20f), null, null);

            Shared.AddTexts(Texts);

            try
            {
                // IncreaseStep 1 means RaiseSkill's amount is taken as given, so SkillGain 1 gives
                // one unit per second at the helm.
                _config = new SkillConfig
                {
                    Identifier = Identifier,
                    Name = "$skill_quaveto_sailing",
                    Description = "$skill_quaveto_sailing_desc",
                    IncreaseStep = 1f,
                };
                Skill = SkillManager.Instance.AddSkill(_config);
                // The same name under the numeric skill key, so places that look the skill up by
                // its number still show a name.
                Shared.AddText("skill_" + ((int)Skill).ToString(CultureInfo.InvariantCulture), "Sailing", "Мореплаватель");
            }
            catch (System.Exception error)
            {
                // Skill 0 turns off both training and the bonus everywhere below.
                Skill = 0;
                Shared.Log.LogError("QUAVETO: the Sailing skill failed. " + error.Message);
            }
        }

        // The first ship piece found (Karve, Raft, Longship) lends the skill its icon.
        internal static void Register()
        {
            // Only runs once an icon is missing and prefabs can be looked up; after the first
            // success it returns at once.
            if (_config == null || _config.Icon != null || PrefabManager.Instance == null)
            {
                return;
            }
            foreach (var name in new[] { "Karve", "Raft", "VikingShip" })
            {
                var sprite = PrefabManager.Instance.GetPrefab(name)?.GetComponent<Piece>()?.m_icon;
                if (sprite != null)
                {
                    _config.Icon = sprite;
                    return;
                }
            }
        }

        private static float FactorOf(Player player)
        {
            if (player == null || Skill == 0)
            {
                return 1f;
            }
            float level;
            // The local player's own level is read directly; only remote drivers depend on the
            // published value.
            if (player == Player.m_localPlayer)
            {
                level = player.GetSkillFactor(Skill);
            }
            else
            {
                // A remote driver: read the level published on their ZDO.
                var nview = NView?.Invoke(player);
                // Zero when the ZDO is missing, so an unknown driver gives factor 1.
                level = nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(FactorKey, 0f) : 0f;
            }
            // Example: MaxBonus 50 at level 0.4 gives 1 + 0.5 × 0.4 = 1.2.
            return 1f + MaxBonus / 100f * Mathf.Clamp01(level);
        }

        /// <summary>The driver of the ship steers, so they set its speed — with no driver the ship keeps its own speed.</summary>
        private static float FactorOf(Ship ship)
        {
            // One cache slot only: with two ships in turn every call misses, which costs speed of
            // lookup, not correctness.
            if (ship == _cachedShip && Time.time < _cachedUntil)
            {
                return _cachedFactor;
            }
            float factor = 1f;
            var controls = ship.m_shipControlls;
            if (controls != null && controls.HaveValidUser())
            {
                factor = FactorOf(Player.GetPlayer(controls.GetUser()));
            }
            _cachedShip = ship;
            _cachedUntil = Time.time + 0.5f;
            _cachedFactor = factor;
            return factor;
        }

        private static void Publish(Player player)
        {
            var nview = NView?.Invoke(player);
            // Only the owner may write the player's ZDO.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }
            float level = Mathf.Clamp01(player.GetSkillFactor(Skill));
            // Skips the network write when the level changed by less than 0.0001 since the last
            // write for this player.
            if (player == _writtenFor && Mathf.Abs(level - _written) < 0.0001f)
            {
                return;
            }
            nview.GetZDO().Set(FactorKey, level);
            _writtenFor = player;
            _written = level;
        }

        /// <summary>
        /// Teaching. Every second a moving ship is steered raises Sailing by
        /// SkillGain, on the same Character.RaiseSkill path every other
        /// skill uses.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class HelmPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || !Enabled || Skill == 0)
                {
                    return;
                }
                _timer += Time.deltaTime;
                if (_timer < 1f)
                {
                    return;
                }
                // The real elapsed time, at least a second; a long frame can make it larger.
                float timeStep = _timer;
                _timer = 0f;

                var position = __instance.transform.position;
                var ship = __instance.GetControlledShip();
                if (ship != null && _hasPosition && ship.GetSpeedSetting() != Ship.Speed.Stop)
                {
                    // Player movement across the whole step stands in for ship movement; height is
                    // ignored so bobbing does not count.
                    var delta = position - _lastPosition;
                    delta.y = 0f;
                    float rate = Mathf.Clamp(_gain?.Value ?? 1f, 0f, 20f);
                    // Only count it if the ship actually moved.
                    if (rate > 0f && delta.magnitude / timeStep >= MinSpeed)
                    {
                        // Capped at two seconds of gain, so a hitch or a pause does not pay out a
                        // lump.
                        __instance.RaiseSkill(Skill, rate * Mathf.Min(timeStep, 2f));
                    }
                }
                // Updated even when no training happens, so the next step measures from here
                // rather than from a stale point.
                _lastPosition = position;
                _hasPosition = true;
                // Runs every step, also when not steering, so remote clients see the level before
                // this player takes a helm.
                Publish(__instance);
            }
        }

        /// <summary>
        /// Using it. The ship is driven by its owner's copy, and CustomFixedUpdate
        /// on that copy reads the three numbers below. They go back the way they
        /// were afterwards: a ship with no trained driver keeps its vanilla speed.
        /// </summary>
        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        private static class SpeedPatch
        {
            private static void Prefix(Ship __instance, out Saved __state)
            {
                __state = default;
                // Only the owner's copy simulates the ship; changing others would have no effect.
                if (!Enabled || __instance == null || !__instance.IsOwner())
                {
                    return;
                }
                float factor = FactorOf(__instance);
                // No change and no restore for factor 1, leaving __state.On false.
                if (factor <= 1.0001f)
                {
                    return;
                }
                __state = new Saved
                {
                    On = true,
                    Sail = __instance.m_sailForceFactor,
                    Oars = __instance.m_backwardForce,
                    Drag = __instance.m_dampingForward,
                };
                __instance.m_sailForceFactor *= factor;
                __instance.m_backwardForce *= factor;
                // A faster ship meets the same water resistance at higher
                // speed, so its sustainable top speed only rises by the full
                // factor if the drag it presses against is lowered too.
                __instance.m_dampingForward /= factor;
            }

            /// <summary>
            /// A finalizer runs even when CustomFixedUpdate throws, so the multiplied values never
            /// persist into the next frame.
            /// </summary>
            private static void Finalizer(Ship __instance, Saved __state)
            {
                if (__state.On && __instance != null)
                {
                    __instance.m_sailForceFactor = __state.Sail;
                    __instance.m_backwardForce = __state.Oars;
                    __instance.m_dampingForward = __state.Drag;
                }
            }
        }

        private struct Saved
        {
            public bool On;
            public float Sail;
            public float Oars;
            public float Drag;
        }
    }
}

/*
 * Barrage for crossbows: while it lasts for the local player, shots need no reload but must be at
 * least Interval seconds apart, and only Shots of them are allowed. Activate records the variant,
 * resets the shot count and loads an empty crossbow. The patch on Attack.Start turns down attacks
 * that come too soon and stamps the time of each one that starts. The patch on OnAttackTrigger
 * drops recoil for the shot, counts it, then reloads the crossbow or ends Barrage on the last
 * shot. BarrageEffect shows the shots left on the buff icon.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    internal sealed class RapidReload : BuffAbility
    {
        /// <summary>
        /// Bound to Player's non-public SetWeaponLoaded; every use checks it for null.
        /// </summary>
        private static readonly Action<Player, ItemDrop.ItemData> SetWeaponLoaded =
            Shared.BindMethod<Action<Player, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Player), "SetWeaponLoaded"));
        /// <summary>
        /// Gives the patches the attacker of an Attack; a null ref makes them treat it as no
        /// Barrage.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            Shared.FieldRef<Attack, Humanoid>("m_character");

        /// <summary>
        /// Static properties below fall back to defaults while this is null.
        /// </summary>
        private static RapidReload _instance;
        private ConfigEntry<float> _interval;
        private ConfigEntry<int> _shots;
        private int _shotsLeft;
        // Which variant the next cast starts, 0 for plain; Activate clears this once it has taken the value.
        internal const int FireVariant = 1;
        internal const int IceVariant = 2;
        private static int _nextVariant;
        /// <summary>
        /// Starting far in the past lets the first shot pass the interval check, since the largest
        /// interval is 5 s.
        /// </summary>
        private float _lastShot = -100f;

        internal RapidReload() : base("RapidReload", "ability_rapid_reload")
        {
            _instance = this;
        }

        protected override float DefaultCost => 100f;
        protected override float OldCost => 40f;
        protected override float DefaultCooldown => 20f;
        protected override float DefaultSeconds => 20f;
        protected override float DefaultSecondsPerRank => 1f;
        protected override string English => "Barrage";
        protected override string Russian => "Шквал";

        /// <summary>
        /// Clamped again here, so values outside the bound ranges still stay within 0.2–5 s and
        /// 1–50 shots.
        /// </summary>
        private float Interval => Mathf.Clamp(_interval?.Value ?? 0.75f, 0.2f, 5f);
        private int Shots => Mathf.Clamp(_shots?.Value ?? 5, 1, 50);

        protected override void BindBuff(ConfigFile config, string section, ref int order)
        {
            _interval = ConfigCategories.BindConfig<float>(config, section, "RapidReloadShotInterval", 0.75f,
                EN + "Shortest time between two shots while Barrage lasts, in seconds;"
                + " the crossbow needs no reloading meanwhile."
                + RU + "Наименьшее время между двумя выстрелами, пока длится Шквал,"
                + " в секундах; перезаряжать арбалет в это время не нужно.",
                true, order++, new AcceptableValueRange<float>(0.2f, 5f));
            _shots = ConfigCategories.BindConfig<int>(config, section, "RapidReloadShots", 5,
                EN + "Shots in a row without reloading while Barrage lasts;"
                + " the last one ends it, and the crossbow reloads as usual."
                + RU + "Сколько выстрелов подряд без перезарядки даёт Шквал;"
                + " последний завершает его, дальше арбалет перезаряжается как обычно.",
                true, order++, new AcceptableValueRange<int>(1, 50));
            Shared.ForceOnce(SecondsEntry, 20f, "2.0.77");
        }

        /// <summary>
        /// The buff carries no stat changes; its whole effect comes from the patches.
        /// </summary>
        protected override void Configure(SE_Stats effect, Player player)
        {
        }

        protected override SE_Stats CreateEffect()
        {
            // BarrageEffect is used so the icon can show the shots left.
            return ScriptableObject.CreateInstance<BarrageEffect>();
        }

        // Shots left in the running Barrage.
        internal static int ShotsLeft => _instance == null ? 0 : _instance._shotsLeft;
        internal static int BarrageShots => _instance == null ? 5 : _instance.Shots;

        /// <summary>
        /// A null weapon or missing shared data counts as no crossbow; the weapon must also need
        /// reloading and not be blocked by HeavyCrossbow.
        /// </summary>
        private static bool IsCrossbow(ItemDrop.ItemData weapon)
        {
            return weapon?.m_shared != null
                   && weapon.m_shared.m_skillType == Skills.SkillType.Crossbows
                   && weapon.m_shared.m_attack.m_requiresReload
                   && !HeavyCrossbow.BlocksAbilities(weapon);
        }

        internal static float BarrageSeconds => _instance == null ? 20f : _instance.Duration;
        internal static float ShotGap => _instance == null ? 0.75f : _instance.Interval;

        // Which variant is in force: FireVariant, IceVariant, or 0 for plain.
        internal static int Variant { get; private set; }

        /// <summary>
        /// Without an instance nothing is cast and false is returned; otherwise the variant is
        /// stored for Activate to pick up.
        /// </summary>
        internal static bool ActivateVariant(Player player, int variant)
        {
            if (_instance == null) return false;
            _nextVariant = variant;
            return _instance.Activate(player);
        }

        internal override bool Activate(Player player)
        {
            // Read and cleared before the base check, so a failed cast leaves no variant behind
            // for the next plain cast.
            int variant = _nextVariant;
            _nextVariant = 0;
            if (!base.Activate(player)) return false;
            // Variant and the shot count change only when the cast went through.
            Variant = variant;
            _shotsLeft = Shots;

            // Loaded on cast: a crossbow empty at the moment of the cast would need yet another reload
            // before its first shot, and Barrage promises immediate fire.
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (IsCrossbow(weapon) && SetWeaponLoaded != null && !player.IsWeaponLoaded())
            {
                player.ResetLoadedWeapon();
                SetWeaponLoaded(player, weapon);
            }
            return true;
        }

        /// <summary>
        /// Only the local player can be in Barrage, as the patches see it.
        /// </summary>
        internal static bool IsOnFor(Player player)
        {
            return _instance != null && player == Player.m_localPlayer && _instance.IsOn(player);
        }

        // True while Barrage lasts for the local player holding a crossbow.
        private static bool Barrage(Humanoid character, ItemDrop.ItemData weapon, out Player player)
        {
            player = character as Player;
            return _instance != null && player != null && player == Player.m_localPlayer
                   && IsCrossbow(weapon) && _instance.IsOn(player);
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        private static class IntervalPatch
        {
            /// <summary>
            /// Lets the attack run unless Barrage is on and the last shot was too recent; then the
            /// original is skipped and false returned. With 0.75 s, after a shot at 10.0 s an
            /// attack at 10.5 s is refused and one at 10.75 s starts.
            /// </summary>
            private static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
            {
                if (!Barrage(character, weapon, out _)
                    || Time.time - _instance._lastShot >= _instance.Interval)
                    return true;
                __result = false;
                return false;
            }

            private static void Postfix(bool __result, Humanoid character, ItemDrop.ItemData weapon)
            {
                // Stamps the time only when the attack really started, so refused attempts do not
                // push the next shot back.
                if (__result && Barrage(character, weapon, out _))
                    _instance._lastShot = Time.time;
            }
        }

        // During Barrage the recoil kick is suppressed, and the crossbow is loaded back after every
        // shot while shots remain; the last shot ends Barrage.
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class KeepLoadedPatch
        {
            private static void Prefix(Attack __instance, out float __state)
            {
                // Zero means no recoil was saved, so Postfix restores nothing.
                __state = 0f;
                Humanoid character = AttackCharacter != null ? AttackCharacter(__instance) : null;
                if (__instance.m_recoilPushback != 0f && Barrage(character, __instance.GetWeapon(), out _))
                {
                    __state = __instance.m_recoilPushback;
                    __instance.m_recoilPushback = 0f;
                }
            }

            private static void Postfix(Attack __instance, float __state)
            {
                // Puts back the saved recoil so the Attack keeps its value outside Barrage.
                if (__state != 0f) __instance.m_recoilPushback = __state;
                Humanoid character = AttackCharacter != null ? AttackCharacter(__instance) : null;
                ItemDrop.ItemData weapon = __instance.GetWeapon();
                if (SetWeaponLoaded == null || !Barrage(character, weapon, out Player player)) return;
                // With 5 shots the first four triggers reload the crossbow and the fifth brings
                // the count to 0, stops the buff and clears the variant.
                _instance._shotsLeft--;
                if (_instance._shotsLeft > 0)
                    SetWeaponLoaded(player, weapon);
                else
                {
                    _instance.Stop(player);
                    Variant = 0;
                }
            }
        }
    }

    // Shows the shots left in front of the timer on the icon.
    internal sealed class BarrageEffect : SE_Stats
    {
        public override string GetIconText()
        {
            // The count comes from the static instance, e.g. 3 shots and a timer of "12" give "x3
            // 12"; at 0 only the timer shows.
            string timer = base.GetIconText();
            int shots = RapidReload.ShotsLeft;
            return shots > 0 ? "x" + shots + " " + timer : timer;
        }
    }
}

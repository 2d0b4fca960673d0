/*
 * Runs a timed buff on the local tank. Configure fills the buff's stats with bonus armor from gear
 * and a slow, and schedules the first discharge. While the buff is on, Blocked zaps an attacker,
 * and a FixedUpdate postfix zaps every enemy in Radius once every Every seconds. The static
 * _nextPulse is shared between Configure and that postfix.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // «Грозовая стена» (P__GP_Tank_ThunderWall): на секунды танк получает броню
    // своих вещей, становится медленнее, каждый его блок бьёт молнией атакующего,
    // а вокруг него по кругу бьёт разряд молний каждые несколько секунд.
    internal sealed class ThunderWall : BuffAbility
    {
        /// <summary>
        /// Set by the constructor so the static Blocked method and the patch can read the config
        /// values.
        /// </summary>
        private static ThunderWall _instance;
        /// <summary>
        /// Time.time of the next discharge; Configure sets it and PulsePatch advances it.
        /// </summary>
        private static float _nextPulse;

        internal ThunderWall() : base("ThunderWall", "ability_thunder_wall") { _instance = this; }

        protected override float DefaultCost => 100f;
        protected override float DefaultCooldown => 40f;
        protected override float DefaultSeconds => 12f;
        protected override string English => "Thunder Wall";
        protected override string Russian => "Грозовая стена";
        protected override string[] StartEffects => new[] { "fx_GP_Activation", "fx_chainlightning_spread" };

        /// <summary>
        /// Clamped again to the binding ranges, with defaults used while the config entries are
        /// unbound.
        /// </summary>
        private float ArmorPercent => Mathf.Clamp(_armor?.Value ?? 25f, 0f, 500f);
        private float SlowPercent => Mathf.Clamp(_slow?.Value ?? 40f, 0f, 90f);
        private float Every => Mathf.Clamp(_every?.Value ?? 2f, 0.5f, 30f);
        private float Radius => Mathf.Clamp(_radius?.Value ?? 5f, 1f, 30f);

        private ConfigEntry<float> _armor;
        private ConfigEntry<float> _slow;
        private ConfigEntry<float> _block;
        private ConfigEntry<float> _pulse;
        private ConfigEntry<float> _every;
        private ConfigEntry<float> _radius;

        protected override void BindBuff(ConfigFile config, string section, ref int order)
        {
            _armor = ConfigCategories.BindConfig(config, section, "ThunderWallArmorPercent", 25f,
                "EN: Percent of the tank's gear armor (helmet, chest, legs, cape) added while it lasts. RU: Сколько процентов брони вещей танка (шлем, нагрудник, поножи, плащ) добавляется, пока она действует.",
                true, order++, new AcceptableValueRange<float>(0f, 500f));
            _slow = ConfigCategories.BindConfig(config, section, "ThunderWallSlow", 40f,
                "EN: How much slower the tank moves while it lasts, in percent. RU: Насколько медленнее двигается танк, пока она действует, в процентах.",
                true, order++, new AcceptableValueRange<float>(0f, 90f));
            _block = ConfigCategories.BindConfig(config, section, "ThunderWallBlockLightning", 0.6f,
                "EN: Lightning on the attacker of every block, as a share of a normal hit grown like an ability blow. RU: Молния по атакующему за каждый блок, в долях обычного удара, растущего как удар способности.",
                true, order++, new AcceptableValueRange<float>(0f, 10f));
            _pulse = ConfigCategories.BindConfig(config, section, "ThunderWallPulseLightning", 0.3f,
                "EN: Lightning of each discharge on every enemy around, as a share of that hit. RU: Молния каждого разряда по всем врагам вокруг, в долях того же удара.",
                true, order++, new AcceptableValueRange<float>(0f, 10f));
            _every = ConfigCategories.BindConfig(config, section, "ThunderWallPulseSeconds", 2f,
                "EN: Seconds between two discharges. RU: Через сколько секунд повторяется разряд.",
                true, order++, new AcceptableValueRange<float>(0.5f, 30f));
            _radius = ConfigCategories.BindConfig(config, section, "ThunderWallPulseRadius", 5f,
                "EN: Meters around the tank the discharge reaches. RU: На сколько метров вокруг танка бьёт разряд.",
                true, order++, new AcceptableValueRange<float>(1f, 30f));
        }

        protected override void Configure(SE_Stats effect, Player player)
        {
            // Bonus armor is the gear armor times the percent, rounded. For example, 60 gear armor
            // at 25% gives 15.
            effect.m_addArmor = Mathf.Round(ShieldWall.GearArmor(player) * ArmorPercent / 100f);
            // The slow is stored as a negative speed modifier: 40% becomes -0.4.
            effect.m_speedModifier = -SlowPercent / 100f;
            // The first discharge comes one full interval after the start, not at once.
            _nextPulse = Time.time + Every;
        }

        internal override string Numbers(Player player)
        {
            float power = TankNumbers.Power(player);
            string stand = string.Format(
                Levels.L("{0} s: +{1} armor ({2}% of your gear's {3}), {4}% slower.",
                    "{0} с: +{1} брони ({2}% от {3} брони вещей), медленнее на {4}%."),
                Levels.Num(Duration),
                Mathf.Round(ShieldWall.GearArmor(player) * ArmorPercent / 100f),
                Levels.Num(ArmorPercent), Mathf.Round(ShieldWall.GearArmor(player)),
                Levels.Num(SlowPercent));
            // With no power, only the armor and slow line is shown, and the lightning figures are
            // left out.
            if (power <= 0f)
            {
                return stand;
            }
            return stand + " " + string.Format(
                Levels.L("A block: {0} lightning to the attacker. Every {1} s: {2} lightning to every enemy within {3} m.",
                    "Блок: атакующему {0} молнией. Раз в {1} с: всем врагам в {3} м по {2} молнией."),
                TalentNumbers.N(power * Mathf.Max(0f, _block?.Value ?? 0.6f)), Levels.Num(Every),
                TalentNumbers.N(power * Mathf.Max(0f, _pulse?.Value ?? 0.3f)), Levels.Num(Radius));
        }

        /// <summary>
        /// True only for the local player while the buff is on.
        /// </summary>
        private static bool Standing(Player player)
        {
            return _instance != null && player != null && player == Player.m_localPlayer &&
                   _instance.IsOn(player);
        }

        // Блок: молния по атакующему.
        internal static void Blocked(Player player, Character attacker)
        {
            if (Standing(player))
            {
                // The zap is the tank's power times the block share, with a negative share floored
                // to 0.
                float power = TankNumbers.Power(player) * Mathf.Max(0f, _instance._block?.Value ?? 0.6f);
                TankStrikes.Zap(player, attacker, power);
            }
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class PulsePatch
        {
            private static void Postfix(Player __instance)
            {
                if (_instance == null || Time.time < _nextPulse || !Standing(__instance))
                {
                    return;
                }
                // The next discharge is scheduled before the work, so a failing discharge still
                // waits a full interval before the next attempt.
                _nextPulse = Time.time + _instance.Every;
                try
                {
                    float power = TankNumbers.Power(__instance) *
                                  Mathf.Max(0f, _instance._pulse?.Value ?? 0.3f);
                    // Раз в несколько секунд — свой разряд прямо на танке, чтобы
                    // было видно, что стена бьёт током сама.
                    AbilityFx.Play(__instance.GetCenterPoint(), Quaternion.identity,
                        "fx_chainlightning_spread");
                    // Enemies are gathered around the tank's feet position, while the visual
                    // effect plays at its center.
                    foreach (Character enemy in AbilityHits.EnemiesAround(__instance,
                        __instance.transform.position, _instance.Radius))
                    {
                        TankStrikes.Zap(__instance, enemy, power);
                    }
                }
                catch (System.Exception e)
                {
                    Shared.Log.LogWarning("QUAVETO: Thunder Wall failed: " + e.Message);
                }
            }
        }
    }
}

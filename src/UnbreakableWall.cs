/*
 * Gives every player near the tank, the tank included, a timed armor bonus taken from each
 * player's own gear, and slows only the tank. Register creates the shared status effect once.
 * Activate hands that effect's hash to TankAllyEffect.Give together with the configured radius,
 * duration, armor percent and slow, then plays stock game effects.
 */
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // «Несокрушимая стена» (P__GP_Tank_UnbreakableWall): на секунды все игроки
    // рядом получают прибавку к броне своих вещей, а танк замедляется.
    internal sealed class UnbreakableWall : Ability
    {
        /// <summary>
        /// Created once in Register. Activate returns false while it is null.
        /// </summary>
        private static TankAllyEffect _effect;

        internal UnbreakableWall() : base("UnbreakableWall", "ability_unbreakable_wall") { }

        protected override float DefaultCost => 100f;
        protected override float DefaultCooldown => 40f;
        protected override string English => "Unbreakable Wall";
        protected override string Russian => "Несокрушимая стена";

        /// <summary>
        /// Each value is clamped to its binding range, with defaults used while the entry is
        /// unbound.
        /// </summary>
        private float Seconds => Mathf.Clamp(_seconds?.Value ?? 15f, 1f, 120f);
        private float Radius => Mathf.Clamp(_radius?.Value ?? 30f, 1f, 100f);
        private float ArmorPercent => Mathf.Clamp(_armor?.Value ?? 50f, 0f, 500f);
        private float SlowPercent => Mathf.Clamp(_slow?.Value ?? 30f, 0f, 90f);

        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _armor;
        private ConfigEntry<float> _slow;

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _seconds = ConfigCategories.BindConfig(config, section, "UnbreakableWallSeconds", 15f,
                "EN: Seconds the armor lasts. RU: Сколько секунд держится броня.",
                true, order++, new AcceptableValueRange<float>(1f, 120f));
            _radius = ConfigCategories.BindConfig(config, section, "UnbreakableWallRadius", 30f,
                "EN: Meters around the tank within which players get it (the tank too). RU: В скольких метрах от танка игроки её получают (и сам танк).",
                true, order++, new AcceptableValueRange<float>(1f, 100f));
            _armor = ConfigCategories.BindConfig(config, section, "UnbreakableWallArmorPercent", 50f,
                "EN: Percent of his own gear armor (helmet, chest, legs, cape) every player gets on top. RU: Сколько процентов брони своих вещей (шлем, нагрудник, поножи, плащ) каждый игрок получает сверху.",
                true, order++, new AcceptableValueRange<float>(0f, 500f));
            _slow = ConfigCategories.BindConfig(config, section, "UnbreakableWallSlow", 30f,
                "EN: How much slower the tank moves while it lasts, in percent (the other players are not slowed). RU: Насколько медленнее двигается танк, пока она действует, в процентах (другие игроки не замедляются).",
                true, order++, new AcceptableValueRange<float>(0f, 90f));
        }

        internal override void Register()
        {
            if (_effect != null)
            {
                return;
            }

            _effect = ScriptableObject.CreateInstance<TankAllyEffect>();
            _effect.name = "SE_QUAVETO_UnbreakableWall";
            _effect.m_name = Name;
            _effect.m_icon = Icon;
            // The effect is registered with a fixed 15 s lifetime, while Activate passes the
            // configured Seconds to Give.
            _effect.m_ttl = 15f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_effect, false));
        }

        internal override string Numbers(Player player)
        {
            // Your own share is your gear armor times the percent, rounded. For example, 80 gear
            // armor at 50% shows +40.
            return string.Format(
                Levels.L("{0} s, every player within {1} m: +{2}% of their own gear armor (you: +{3}); you move {4}% slower.",
                    "{0} с, всем игрокам в {1} м: +{2}% брони своих вещей (вам: +{3}); вы медленнее на {4}%."),
                Levels.Num(Seconds), Levels.Num(Radius), Levels.Num(ArmorPercent),
                Mathf.Round(ShieldWall.GearArmor(player) * ArmorPercent / 100f),
                Levels.Num(SlowPercent));
        }

        internal override bool Activate(Player player)
        {
            if (_effect == null)
            {
                return false;
            }
            // The same armor percent is passed in both armor slots, and the slow percent applies
            // only to the tank.
            TankAllyEffect.Give(player, _effect.NameHash(), Radius, Seconds,
                ArmorPercent, ArmorPercent, 0f, SlowPercent);
            // Своих эффектов у способностей нет — стену рисуют готовые эффекты игры.
            AbilityFx.Play(player.GetCenterPoint(), player.transform.rotation,
                "fx_GP_Activation", "fx_shield_start");
            return true;
        }
    }
}

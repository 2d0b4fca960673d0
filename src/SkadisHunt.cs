/*
 * A timed buff whose stats effect raises damage for all attack skills and movement speed by the
 * configured percents. Configure fills the SE_Stats effect from the clamped settings. OnKill finds
 * the running effect by the SE_QUAVETO_ plus Id name hash and lengthens it by the seconds a kill
 * adds. Most caps that growth and is kept at or above the base duration.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>Skadi's Hunt: for a while the caster runs faster and hits harder, and every hit marks
    /// its target as prey. Every kill gives back time, up to a longest duration.</summary>
    internal sealed class SkadisHunt : BuffAbility
    {
        /// <summary>
        /// Set by the constructor; constructing another instance replaces it.
        /// </summary>
        internal static SkadisHunt Instance;

        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _speed;
        private ConfigEntry<float> _perKill;
        private ConfigEntry<float> _most;

        internal SkadisHunt() : base("SkadisHunt", "ability_skadis_hunt") =>
            Instance = this;

        protected override float DefaultCost => 100f;
        protected override float DefaultCooldown => 40f;
        protected override float DefaultSeconds => 10f;

        protected override string English => "Skadi's Hunt";
        protected override string Russian => "Охота Скади";

        private float Damage => Mathf.Max(0f, _damage?.Value ?? 30f);
        private float Speed => Mathf.Clamp(_speed?.Value ?? 20f, 0f, 200f);
        private float PerKill => Mathf.Clamp(_perKill?.Value ?? 2f, 0f, 30f);
        /// <summary>
        /// With a 10 s duration and a 20 s setting this gives 20; with a 30 s duration it gives 30,
        /// so the cap never falls below the base time.
        /// </summary>
        private float Most => Mathf.Max(Duration, Mathf.Clamp(_most?.Value ?? 20f, 1f, 120f));

        /// <summary>
        /// Each entry takes the next order value, so the settings appear in this sequence within
        /// the ability's section.
        /// </summary>
        protected override void BindBuff(ConfigFile config, string section, ref int order)
        {
            _damage = ConfigCategories.BindConfig(config, section, "SkadisHuntDamagePercent", 30f,
                "EN: Percent more damage of every attack while it lasts." +
                " RU: На сколько процентов больше урон каждой атаки, пока она длится.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 300f));

            _speed = ConfigCategories.BindConfig(config, section, "SkadisHuntSpeedPercent", 20f,
                "EN: Percent faster movement while it lasts." +
                " RU: На сколько процентов быстрее движение, пока она длится.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 200f));

            _perKill = ConfigCategories.BindConfig(config, section, "SkadisHuntSecondsPerKill", 2f,
                "EN: Seconds every kill adds." +
                " RU: Сколько секунд добавляет каждое убийство.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 30f));

            _most = ConfigCategories.BindConfig(config, section, "SkadisHuntMaxSeconds", 20f,
                "EN: Most seconds it can last with the kills' time." +
                " RU: Сколько секунд она может длиться всего, со временем от убийств.",
                true, order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 120f));
        }

        protected override void Configure(SE_Stats effect, Player player)
        {
            effect.m_modifyAttackSkill = Skills.SkillType.All;
            // A multiplier: 30% becomes 1.3.
            effect.m_damageModifier = 1f + Damage / 100f;
            // A fraction rather than a multiplier: 20% becomes 0.2.
            effect.m_speedModifier = Speed / 100f;
        }

        internal string Text() => Levels.L(
            $"Ultimate: {Levels.Num(Duration)} s +{Levels.Num(Damage)}% damage and +{Levels.Num(Speed)}% speed;" +
            $" every hit marks its target as prey ({Levels.Num(BeastmasterTalents.PreySeconds)} s, your beasts go for" +
            $" it); every kill adds {Levels.Num(PerKill)} s, up to {Levels.Num(Most)} s in all.",
            $"Ульта: {Levels.Num(Duration)} с +{Levels.Num(Damage)}% урона и +{Levels.Num(Speed)}% скорости;" +
            $" каждое попадание ставит метку добычи ({Levels.Num(BeastmasterTalents.PreySeconds)} с, ваши звери" +
            $" идут на цель); каждое убийство добавляет {Levels.Num(PerKill)} с, всего до {Levels.Num(Most)} с.");

        /// <summary>A kill stretches the running effect by the seconds a kill adds, up to the
        /// configured most.</summary>
        internal void OnKill(Player player)
        {
            var effects = player != null ? player.GetSEMan() : null;
            // With no player, no status manager or no effect under that name, the kill changes
            // nothing.
            StatusEffect running = effects?.GetStatusEffect(("SE_QUAVETO_" + Id).GetStableHashCode());
            if (running != null && PerKill > 0f)
                running.m_ttl = Mathf.Min(Most, running.m_ttl + PerKill);
        }
    }
}

/*
 * Builds a 60-degree melee blow from the weapon in hand and starts it through MeleeRunner. Its
 * damage share comes from the option or, on the warrior's talent, from TankTalents. Numbers
 * reports the same figures as text. After a successful start, the talent adds lightning to the
 * started attack through TankStrikes. Activate and Numbers both read Share, so the shown blow
 * follows the same share the real one uses.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// "Crushing Blow": a stronger blow with the weapon in hand through the shared melee runner
    /// (MeleeRunner); on the warrior's talent with its own share and lightning behind it (TankStrikes).
    /// </summary>
    internal sealed class ShieldBash : Ability
    {
        private ConfigEntry<float> _damage;

        internal ShieldBash() : base("ShieldBash", "ability_shield_bash") { }

        protected override float DefaultCost => 30f;

        protected override float DefaultCooldown => 8f;

        protected override float DefaultDamagePerRank => 10f;

        protected override string English => "Crushing Blow";

        protected override string Russian => "Оглушающий удар";

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _damage = ConfigCategories.BindConfig(config, section, "ShieldBashDamage", 1.2f,
                "EN: Damage as a share of a normal hit of the weapon in hand (or the fist). " +
                "RU: Урон в долях обычного удара оружием в правой руке (или кулаком).", true,
                order++,
                new AcceptableValueRange<float>(0.1f, 10f));
        }

        /// <summary>
        /// The blow's share: the own option's ShieldBashDamage, or the crushing blow's own share
        /// on the warrior's talent.
        /// </summary>
        private float Share => TankTalents.On(Class) ? TankTalents.CrushingShare : _damage?.Value ?? 1.2f;

        internal override string Numbers(Player player)
        {
            // When TankNumbers.Hit cannot give the figures, its own text off is shown instead.
            if (!TankNumbers.Hit(player, out var weapon, out float skill, out string off))
            {
                return off;
            }

            float share = Share;
            // Skill times share, ability factor and Power; e.g. 40 × 1.2 × 1 × 1 gives 48.
            float blow = skill * share * Abilities.AbilityFactor(player, weapon) * Power;
            if (!TankTalents.On(Class))
            {
                return string.Format(Levels.L("The blow: {0}.", "Удар: {0}."), TalentNumbers.N(blow));
            }
            // The lightning figure uses TankTalents.CrushingLightning in place of the share and
            // leaves Power out.
            float lightning = skill * TankTalents.CrushingLightning * Abilities.AbilityFactor(player, weapon);
            return string.Format(Levels.L("The blow: {0} + {1} lightning; it staggers and throws back.", "Удар: {0} + {1} молнией; оглушает и отбрасывает."), TalentNumbers.N(blow), TalentNumbers.N(lightning));
        }

        internal override bool Activate(Player player)
        {
            var weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared?.m_attack == null)
            {
                return false;
            }

            float share = Share;
            Attack attack = MeleeRunner.Template(weapon, "mace_secondary", 1);
            attack.m_damageMultiplier = weapon.m_shared.m_attack.m_damageMultiplier * share * Abilities.AbilityFactor(player, weapon) * Power;
            // At least 2.2 m, or the weapon's own reach when that is longer.
            attack.m_attackRange = Mathf.Max(2.2f, weapon.m_shared.m_attack.m_attackRange);
            attack.m_attackAngle = 60f;
            attack.m_attackRayWidth = 0.6f;
            attack.m_attackHeight = 1f;
            attack.m_forceMultiplier = 4f;
            attack.m_staggerMultiplier = 5f;

            // A blow that doesn't start charges no lightning and fails the activation.
            if (!MeleeRunner.Start(player, attack, 1, 1.1f, false))
            {
                return false;
            }
            // On the warrior's talent the blow carries lightning too (TankStrikes).
            if (TankTalents.On(Class) && share > 0f)
            {
                // The share above zero keeps this ratio from dividing by zero; the lightning is
                // passed relative to the blow's share, e.g. lightning 0.6 over share 1.2 gives
                // 0.5.
                TankStrikes.Charge(attack, TankTalents.CrushingLightning / share);
            }
            return true;
        }
    }
}

/*
 * Builds a full-circle melee swing from the wielder's current weapon and hands it to MeleeRunner
 * to play. BindExtra adds two options, a damage share and a reach, and Activate reads them back,
 * falling back to their defaults while they are unbound.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// "Polearm Sweep": a swing all around the wielder through the shared melee runner (MeleeRunner).
    /// </summary>
    internal sealed class PolearmSweep : Ability
    {
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _radius;

        internal PolearmSweep() : base("PolearmSweep", "ability_polearm_sweep") { }

        protected override float DefaultCost => 50f;

        protected override float DefaultCooldown => 15f;

        protected override float DefaultDamagePerRank => 10f;

        protected override string English => "Polearm Sweep";

        protected override string Russian => "Вихрь древка";

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            // Kept between 0.1 and 10 times a normal hit.
            _damage = ConfigCategories.BindConfig(config, section, "PolearmSweepDamage", 1.2f,
                "EN: Damage to each enemy around as a share of a normal hit. " +
                "RU: Урон каждому врагу вокруг в долях обычного удара.", true,
                order++,
                new AcceptableValueRange<float>(0.1f, 10f));
            _radius = ConfigCategories.BindConfig(config, section, "PolearmSweepRadius", 4.5f,
                "EN: Reach of the spin in meters. The atgeir's own spin reaches 3. " +
                "RU: Дальность разворота в метрах. У атгейра свой разворот достаёт на 3.", true,
                order++,
                new AcceptableValueRange<float>(1f, 10f));
        }

        internal override bool Activate(Player player)
        {
            var weapon = player.GetCurrentWeapon();
            // With no weapon, or no primary attack on it, the ability does not fire and reports
            // failure.
            if (weapon?.m_shared?.m_attack == null)
            {
                return false;
            }

            Attack attack = MeleeRunner.Template(weapon, "atgeir_secondary", 1);
            // The primary attack's multiplier times the share, the ability factor and Power; e.g.
            // 1 × 1.2 × 1 × 1.1 gives 1.32.
            attack.m_damageMultiplier = weapon.m_shared.m_attack.m_damageMultiplier * (_damage?.Value ?? 1.2f) * Abilities.AbilityFactor(player, weapon) * Power;
            // 360 degrees hits all around the wielder, out to the configured reach (4.5 m by
            // default).
            attack.m_attackAngle = 360f;
            attack.m_attackRange = _radius?.Value ?? 4.5f;
            attack.m_attackRayWidth = 0.6f;
            attack.m_attackHeight = 1f;
            attack.m_forceMultiplier = 5f;
            attack.m_staggerMultiplier = 4f;

            // Whether MeleeRunner accepted the attack is the activation's own result.
            return MeleeRunner.Start(player, attack, 1, 1f, false);
        }
    }
}

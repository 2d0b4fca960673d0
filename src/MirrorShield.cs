/*
 * Reflects blocked damage back at the attacker while a timed buff lasts. The constructor stores
 * the single instance in a static field, so the static Blocked hook can reach the configured share
 * and check the buff state. Each block scales a copy of the incoming damage by the share and by
 * how much was blocked, then sends it to the attacker as an unblockable hit.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // While the buff lasts, every block sends a share of the blocked damage back at the attacker,
    // of the same damage kinds.
    internal sealed class MirrorShield : BuffAbility
    {
        /// <summary>
        /// Blocked is static and reads its settings through this field, so the last instance
        /// constructed is the one in use.
        /// </summary>
        internal MirrorShield() : base("MirrorShield", "ability_mirror_shield") => _instance = this;

        protected override float DefaultCost => 40f;
        protected override float DefaultCooldown => 10f;
        protected override float DefaultSeconds => 6f;
        protected override string English => "Mirror Shield";
        protected override string Russian => "Зеркальный щит";
        protected override string[] StartEffects => new[] { "fx_GP_Activation", "fx_shield_start" };

        private ConfigEntry<float> _share;

        private float Share => Mathf.Clamp(_share?.Value ?? 0.5f, 0f, 5f);

        protected override void BindBuff(ConfigFile config, string section, ref int order)
            => _share = ConfigCategories.BindConfig(config, section, "MirrorShieldReflect", 0.5f,
                "EN: Share of the blocked damage a block sends back to the attacker while Mirror Shield lasts. RU: Какую долю заблокированного урона блок возвращает атакующему, пока стоит Зеркальный щит.",
                true, order++, new AcceptableValueRange<float>(0f, 5f), null, null);

        /// <summary>
        /// The buff carries no stat changes. Its only role is to be on, which Blocked checks
        /// through IsOn.
        /// </summary>
        protected override void Configure(SE_Stats effect, Player player) { }

        internal override string Numbers(Player player)
            => string.Format(Levels.L("{0} s: every block sends {1}% of the blocked damage back to the attacker, of the same kinds.", "{0} с: каждый блок возвращает атакующему {1}% заблокированного урона, тех же видов."),
                Levels.Num(Duration), Levels.Num(Share * 100f));

        private static MirrorShield _instance;

        // Called for every block: reflects the blocked share of the incoming damage, without chop and pickaxe.
        internal static void Blocked(Player player, Character attacker, float blocked, float before, HitData.DamageTypes incoming)
        {
            // When before is zero or less, the method returns early, which also keeps the blocked
            // / before ratio from dividing by zero.
            if (_instance == null || before <= 0f || !_instance.IsOn(player)) return;
            // The damage is cloned so the caller's incoming damage is not scaled.
            HitData.DamageTypes back = incoming.Clone();
            back.m_chop = 0f;
            back.m_pickaxe = 0f;
            // Worked example: with a share of 0.5, 60 blocked out of 100, and 100 slash incoming,
            // the multiplier is 0.5 × 0.6 = 0.3, so 30 slash goes back.
            back.Modify(_instance.Share * Mathf.Clamp01(blocked / before));
            if (Abilities.CombatDamage(back) <= 0f) return;
            // The left-hand item, such as a shield, is preferred as the hit's weapon. The current
            // weapon is used when the left hand is empty.
            ItemDrop.ItemData weapon = player.LeftItem ?? player.GetCurrentWeapon();
            HitData hit = AbilityHits.Make(player, back, Skills.SkillType.Blocking, 0f, weapon);
            hit.m_point = attacker.GetCenterPoint();
            hit.m_dir = (attacker.transform.position - player.transform.position).normalized;
            // The reflected hit cannot be blocked or dodged and raises no skill.
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_skillRaiseAmount = 0f;
            // Send sets TankStrikes.Striking during the damage call, so the lightning charge hook
            // ignores this hit.
            TankStrikes.Send(attacker, hit);
            AbilityFx.Play(hit.m_point, Quaternion.identity, new[] { "fx_StaffShield_Hit" });
        }
    }
}

using UnityEngine;

namespace QUAVETO
{
    // The damage of the weapon in hand as a normal hit would deal it, for abilities to build on.
    internal static class TankNumbers
    {
        // The expected hit of the weapon in hand. When there is no weapon, `why` says so; a weapon
        // that deals no damage returns false without a message and the caller decides what that means.
        internal static bool Hit(Player player, out ItemDrop.ItemData weapon, out float damage, out string why)
        {
            weapon = player != null ? player.GetCurrentWeapon() : null;
            damage = 0f;
            why = null;
            // Covers a null player, an empty hand and a weapon without an attack, so the code
            // below can read m_attack and the player freely.
            if (weapon?.m_shared?.m_attack == null)
            {
                why = Levels.L("Take a weapon in hand to see the damage.", "Возьмите оружие в руки — здесь появится урон.");
                return false;
            }
            Skills.SkillType skill = weapon.m_shared.m_skillType;
            HitData hit = new HitData { m_damage = weapon.GetDamage() };
            // The order follows a normal hit: base weapon damage, then the attack's multiplier,
            // then status effects on the attacker.
            hit.m_damage.Modify(weapon.m_shared.m_attack.m_damageMultiplier);
            player.GetSEMan()?.ModifyAttack(skill, ref hit);

            // The skill factor averaged over both ends of its random range.
            float factor = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(player.GetSkillFactor(skill)));
            // The factor is a 0..1 skill level mapped to 0.4..1, and the roll is taken as ±0.15
            // around it, each end clamped to 0..1. At factor 1 the ends are 0.85 and 1 (clamped
            // from 1.15), so the mean is 0.925 rather than 1.
            hit.m_damage.Modify((Mathf.Clamp01(factor - 0.15f) + Mathf.Clamp01(factor + 0.15f)) / 2f);
            damage = Abilities.CombatDamage(hit.m_damage);
            // Zero damage returns false with `why` still null, so a caller that shows `why` shows
            // nothing.
            return damage > 0f;
        }

        /// <summary>
        /// The expected hit grown like an ability blow; 0 when Hit fails.
        /// </summary>
        internal static float Power(Player player)
        {
            if (!Hit(player, out ItemDrop.ItemData weapon, out float damage, out string why)) return 0f;
            return damage * Abilities.AbilityFactor(player, weapon);
        }
    }

    internal static class TankStrikes
    {
        // True while an ability's own blow is being dealt, so hooks on Character.Damage can tell it apart.
        internal static bool Striking { get; private set; }

        /// <summary>
        /// The flag is reset in finally, so a throwing Damage call cannot leave every later blow
        /// marked as an ability's own.
        /// </summary>
        internal static void Send(Character target, HitData hit)
        {
            Striking = true;
            try { target.Damage(hit); }
            finally { Striking = false; }
        }

        // Arms one attack so that its blows add the given share of their damage as lightning. The charge
        // is dropped as soon as a blow lands while another attack is running.
        internal static void Charge(Attack attack, float shareOfHit)
        {
            // Only one attack is armed at a time; a new Charge replaces the previous one.
            _charged = attack;
            _share = Mathf.Max(0f, shareOfHit);
        }

        private static Attack _charged;
        private static float _share;

        [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class ChargedPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Ability blows (Striking) are skipped so a charged attack never adds lightning to
                // a zap or a reflect sent during it.
                if (_charged == null || hit == null || __instance == null || __instance.IsPlayer() || Striking) return;
                // Dropping the charge once its attack is no longer running keeps it from firing on
                // any later attack.
                if (MeleeRunner.Running != _charged) { _charged = null; return; }
                Player player = Player.m_localPlayer;
                if (player == null || hit.GetAttacker() != player || _share <= 0f) return;
                // The lightning is a share of the combat damage before it is added. At a share of
                // 0.5, a 40 damage blow gains 20 lightning.
                hit.m_damage.m_lightning += Abilities.CombatDamage(hit.m_damage) * _share;
                AbilityFx.Play(hit.m_point, Quaternion.identity, LightningHit);
            }
        }

        internal static readonly string[] LightningHit = { "fx_lightningweapon_hit" };

        // One lightning blow at a target.
        internal static void Zap(Player player, Character target, float amount)
        {
            if (player == null || target == null || target.IsDead() || amount <= 0f) return;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Blocking is the skill used only when no weapon is in hand.
            HitData hit = AbilityHits.Make(player, new HitData.DamageTypes { m_lightning = amount }, weapon?.m_shared?.m_skillType ?? Skills.SkillType.Blocking, 0f, weapon);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.transform.position - player.transform.position).normalized;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            // Zero skill raise keeps ability blows from training a skill.
            hit.m_skillRaiseAmount = 0f;
            Send(target, hit);
            AbilityFx.Play(hit.m_point, Quaternion.identity, LightningHit);
        }
    }
}

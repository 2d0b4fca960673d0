/*
 * Keeps the shared pieces behind the talent bolts: a bleed status effect that deals slash damage
 * each second, a per-projectile mark that records which talents a bolt carries, and the damage
 * figures shown in ability texts. Abilities mark a bolt through TalentBolts.Mark. The Harmony
 * patch on Projectile.OnHit reads that mark on the first enemy the local player's bolt hits, then
 * calls FireRicochet.Bounce and ColdCalculation.Queue. During each OnHit of a marked bolt,
 * HeavyCrossbow.ExtraPiercing holds the mark's Piercing flag, and it is cleared afterwards even if
 * OnHit throws.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using QUAVETO;
using Levels = QUAVETO.Levels;

namespace QUAVETO
{
    // Slash damage once a second for as long as the effect runs.
    internal sealed class BleedEffect : SE_Stats
    {
        internal const string EffectName = "SE_QUAVETO_Bleed";
        /// <summary>
        /// The attacker credited with every tick. Each call to Open overwrites it with the latest
        /// caster, even when that caster's bleed was the weaker one.
        /// </summary>
        internal ZDOID From;
        internal float PerTick;
        /// <summary>
        /// Seconds gathered since the last tick; the remainder after each tick carries over.
        /// </summary>
        private float _timer;

        // Starts the bleed, or refreshes a running one and keeps the stronger tick.
        internal static void Open(Character target, BleedEffect template, ZDOID from, float total, float seconds)
        {
            SEMan seman = target.GetSEMan();
            if (seman == null) return;
            // A duration under one second still gives one tick and lasts until it lands, so the
            // division below never sees zero; 4.4 s becomes 4 ticks and a total of 40 deals 10 a tick.
            int ticks = Mathf.Max(1, Mathf.FloorToInt(seconds));
            float perTick = total / ticks;
            BleedEffect bleed = seman.GetStatusEffect(template.NameHash()) as BleedEffect;
            if (bleed == null)
            {
                // The ttl is written on the shared template before AddStatusEffect, so the added
                // effect starts with this duration. For 0.4 s, ticks is 1 and the ttl becomes 1 s,
                // so the single tick has time to land.
                template.m_ttl = Mathf.Max(seconds, ticks);
                bleed = seman.AddStatusEffect(template, true) as BleedEffect;
                if (bleed == null) return;
                bleed.PerTick = perTick;
            }
            else
            {
                // Refreshing restarts the clock with the new duration. The per-tick damage never
                // drops: a running 10 a tick meeting a new 6 stays at 10.
                bleed.m_ttl = Mathf.Max(seconds, ticks);
                bleed.ResetTime();
                bleed.PerTick = Mathf.Max(bleed.PerTick, perTick);
            }
            bleed.From = from;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Only one tick is dealt per update, even when dt is large. Subtracting 1 rather than
            // zeroing keeps the fraction, so 0.6 + 0.6 deals a tick and leaves 0.2.
            _timer += dt;
            if (_timer < 1f || m_character == null || m_character.IsDead() || PerTick <= 0f) return;
            _timer -= 1f;
            // The tick can't be blocked or dodged and raises no skill.
            HitData hit = new HitData
            {
                m_point = m_character.GetCenterPoint(),
                m_hitType = HitData.HitType.PlayerHit,
                m_blockable = false,
                m_dodgeable = false,
                m_skillRaiseAmount = 0f,
            };
            hit.m_damage.m_slash = PerTick;
            hit.m_attacker = From;
            HitData.DamageModifier modifier;
            // ApplyDamage is called directly, so the target's damage modifiers are applied to the
            // slash here first and the resulting modifier is passed along with it.
            hit.ApplyResistance(m_character.GetDamageModifiers(null), out modifier);
            m_character.ApplyDamage(hit, true, false, modifier);
        }
    }

    // What a talent bolt does once it hits.
    internal sealed class TalentBoltMark
    {
        internal bool Ricochet;
        internal bool Cold;
        internal bool Piercing;
        internal float ColdBase;
        /// <summary>
        /// Set once the talents have fired, so later hits of the same bolt do nothing more.
        /// </summary>
        internal bool Done;
    }

    internal static class TalentBolts
    {
        internal static TalentBoltMark Mark(Projectile bolt)
        {
            // Creates an empty mark on the first request. The weak table keeps the mark only while
            // the projectile object is alive.
            return Marks.GetValue(bolt, _ => new TalentBoltMark());
        }

        internal static Character OwnerOf(Projectile bolt)
        {
            AccessTools.FieldRef<Projectile, Character> owner = OwnerRef;
            // If the m_owner field could not be found, there is no owner, and the hit patch then
            // does nothing.
            if (owner == null) return null;
            return owner.Invoke(bolt);
        }

        internal static HitData.DamageTypes DamageOf(Projectile bolt)
        {
            // Without the field reference, the public m_damage field is read instead.
            if (DamageRef == null) return bolt.m_damage;
            return DamageRef.Invoke(bolt);
        }

        private static readonly ConditionalWeakTable<Projectile, TalentBoltMark> Marks =
            new ConditionalWeakTable<Projectile, TalentBoltMark>();
        private static readonly AccessTools.FieldRef<Projectile, Character> OwnerRef =
            Shared.FieldRef<Projectile, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Projectile, HitData.DamageTypes> DamageRef =
            Shared.FieldRef<Projectile, HitData.DamageTypes>("m_damage");

        // The first enemy a marked bolt of the local player hits sets off its talents.
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class HitPatch
        {
            private static void Prefix(Projectile __instance, out TalentBoltMark __state)
            {
                __state = null;
                TalentBoltMark mark;
                // Only a bolt with an unspent mark hands it to the postfix through __state. Its
                // Piercing flag is exposed for the length of this OnHit call.
                if (__instance != null && Marks.TryGetValue(__instance, out mark) && !mark.Done)
                {
                    __state = mark;
                    HeavyCrossbow.ExtraPiercing = mark.Piercing;
                }
            }

            private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water,
                TalentBoltMark __state)
            {
                // Cleared first, before any early return, so the flag never outlives the hit.
                HeavyCrossbow.ExtraPiercing = false;
                if (__state == null || water || collider == null) return;
                Character target = collider.GetComponentInParent<Character>();
                Player player = OwnerOf(__instance) as Player;
                // Talents fire only for a living enemy of the local player hit on land; hits on
                // water, on terrain or on friendlies leave the mark unspent.
                if (target == null || player == null || player != Player.m_localPlayer || target.IsDead()
                    || !BaseAI.IsEnemy(player, target))
                    return;
                // Marked as spent before the talents run, so a talent that throws does not fire
                // again on the next hit.
                __state.Done = true;
                try
                {
                    if (__state.Ricochet) FireRicochet.Bounce(__instance, player, target);
                    if (__state.Cold) ColdCalculation.Queue(player, target, __state.ColdBase);
                }
                catch (System.Exception e)
                {
                    // The exception is logged and swallowed so a failing talent does not break the
                    // game's own OnHit.
                    Shared.Log.LogWarning("QUAVETO: talent bolt hit failed: " + e.Message);
                }
            }

            private static void Finalizer()
            {
                // Finalizer runs even when OnHit throws, so ExtraPiercing can't stay set.
                HeavyCrossbow.ExtraPiercing = false;
            }
        }
    }

    internal static class TalentNumbers
    {
        // Whole numbers, no decimals.
        internal static string N(float value) => Mathf.RoundToInt(value)
            .ToString(CultureInfo.InvariantCulture);

        // The shot's damage: the weapon's own total with the round in use, the attack's multiplier,
        // the player's status effects and the middle of the skill's random range.
        internal static bool Shot(Player player, out ItemDrop.ItemData weapon, out float damage, out string why)
        {
            return Shot(player, Skills.SkillType.Crossbows, out weapon, out damage, out why);
        }

        internal static bool Shot(Player player, Skills.SkillType skill,
            out ItemDrop.ItemData weapon, out float damage, out string why)
        {
            weapon = player != null ? player.GetCurrentWeapon() : null;
            damage = 0f;
            why = null;
            // Fails with a localized hint when nothing is held or the held weapon uses another
            // skill.
            if (weapon?.m_shared == null || weapon.m_shared.m_skillType != skill)
            {
                why = skill == Skills.SkillType.Bows
                    ? Levels.L("Take a bow in hand to see the damage.", "Возьмите лук в руки — здесь появится урон.")
                    : Levels.L("Take a crossbow in hand to see the damage.", "Возьмите арбалет в руки — здесь появится урон.");
                return false;
            }
            // The heavy-crossbow check applies only to the crossbow skill.
            if (skill == Skills.SkillType.Crossbows && HeavyCrossbow.BlocksAbilities(weapon))
            {
                why = Levels.L("The heavy crossbow takes no abilities.", "Тяжёлый арбалет не берёт способности.");
                return false;
            }

            HitData.DamageTypes total = weapon.GetDamage();
            ItemDrop.ItemData round = AmmoOf(player, weapon);
            // Without a fitting round, the weapon's own damage stands alone.
            if (round != null) total.Add(round.GetDamage());
            HitData hit = new HitData { m_damage = total };
            hit.m_damage.Modify(weapon.m_shared.m_attack.m_damageMultiplier);
            // Lets the player's status effects change the hit, as they would for a real attack.
            player.GetSEMan()?.ModifyAttack(skill, ref hit);

            // Accuracy runs from 0.4 at skill factor 0 to 1 at full skill. The damage roll spans
            // accuracy ±0.15, clamped to 0..1, and its midpoint is used. At factor 0.5, accuracy
            // 0.7 gives (0.55 + 0.85) / 2 = 0.7; at full skill, (0.85 + 1) / 2 = 0.925.
            float accuracy = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(player.GetSkillFactor(skill)));
            hit.m_damage.Modify((Mathf.Clamp01(accuracy - 0.15f) + Mathf.Clamp01(accuracy + 0.15f)) / 2f);

            damage = Abilities.CombatDamage(hit.m_damage);
            // A zero total counts as failure, with why left null.
            return damage > 0f;
        }

        // The round in use: the equipped one if it fits the weapon and is still in the inventory,
        // else the first fitting one the inventory holds.
        private static ItemDrop.ItemData AmmoOf(Player player, ItemDrop.ItemData weapon)
        {
            string type = weapon.m_shared.m_ammoType;
            Inventory inventory = player.GetInventory();
            // A weapon that takes no ammo type uses its own damage alone.
            if (string.IsNullOrEmpty(type) || inventory == null) return null;
            ItemDrop.ItemData held = player.GetAmmoItem();
            // The equipped round counts only if it matches the weapon's ammo type and is still in
            // the inventory.
            if (held?.m_shared != null && held.m_shared.m_ammoType == type && inventory.ContainsItem(held))
                return held;
            return inventory.GetAmmoItem(type);
        }

        internal static bool Bolt(Player player, Ability ability, out float damage, out string why)
        {
            ItemDrop.ItemData weapon;
            if (!Shot(player, out weapon, out damage, out why)) return false;
            // The shot's damage is scaled by the player's ability factor for this weapon and by
            // the ability's own power.
            damage *= Abilities.AbilityFactor(player, weapon) * ability.Power;
            return true;
        }

        // A bow shot: the same total, with the bow skill.
        internal static bool Arrow(Player player, Ability ability, out float damage, out string why)
        {
            ItemDrop.ItemData weapon;
            if (!Shot(player, Skills.SkillType.Bows, out weapon, out damage, out why)) return false;
            damage *= Abilities.AbilityFactor(player, weapon) * ability.Power;
            return true;
        }
    }
}

/*
 * Tagged hits carry one of seven custom hit types. The RPC_Damage prefix swaps the tag for
 * EnemyHit, strips the fire or poison part out of the hit and parks it in a Pending record. While
 * the original runs, the BlockAttack patch scales the record's Share by what a block let through,
 * and the ApplyDamage prefix marks it Reached. The RPC_Damage postfix then removes the record and
 * turns the resisted amount into a burning or poison effect if the hit reached a living target.
 * Records are matched by HitData reference, so the same object must pass through the whole chain.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Delayed burning and infection ticks. For the delayed hits the element damage is removed before
    // ApplyDamage, and the effect is built after the pass from what reached the target, with
    // resistance applied once here.
    internal static class AffixDots
    {
        /// <summary>
        /// IsTag recognises exactly these seven values, and any of them in m_hitType routes the hit
        /// through TakePatch.
        /// </summary>
        internal const HitData.HitType HitPoisonTag = (HitData.HitType)204;
        internal const HitData.HitType CloudTag = (HitData.HitType)205;
        internal const HitData.HitType BlastTag = (HitData.HitType)206;
        internal const HitData.HitType SpellTag = (HitData.HitType)207;
        // Cocoon and the boss bolts make the same ticks as their plain cousins, without the affix.
        internal const HitData.HitType CocoonTag = (HitData.HitType)208;
        internal const HitData.HitType FireballTag = (HitData.HitType)209;
        internal const HitData.HitType LightningTag = (HitData.HitType)210;

        internal static bool IsTag(HitData.HitType type)
        {
            return type == HitPoisonTag || type == CloudTag || type == BlastTag || type == SpellTag
                || type == CocoonTag || type == FireballTag || type == LightningTag;
        }

        /// <summary>
        /// These are private fields of the game's burning and poison effects. Apply checks each for
        /// null and does nothing for that element if one is missing.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Burning, float> BurnLeft = Shared.FieldRef<SE_Burning, float>("m_fireDamageLeft");
        private static readonly AccessTools.FieldRef<SE_Burning, float> BurnPerHit = Shared.FieldRef<SE_Burning, float>("m_fireDamagePerHit");
        private static readonly AccessTools.FieldRef<SE_Burning, float> BurnTimer = Shared.FieldRef<SE_Burning, float>("m_timer");
        private static readonly AccessTools.FieldRef<SE_Poison, float> PoisonLeft = Shared.FieldRef<SE_Poison, float>("m_damageLeft");
        private static readonly AccessTools.FieldRef<SE_Poison, float> PoisonPerHit = Shared.FieldRef<SE_Poison, float>("m_damagePerHit");
        private static readonly AccessTools.FieldRef<SE_Poison, float> PoisonTimer = Shared.FieldRef<SE_Poison, float>("m_timer");

        /// <summary>
        /// Each record is one hit in flight. Absolute is the stripped element amount before
        /// resistance. Share starts at 1 and only shrinks on a block. Blockable stays -1 until
        /// BlockAttack records it.
        /// </summary>
        private sealed class Pending
        {
            internal HitData Hit;
            internal Character Target;
            internal bool Fire;
            internal float Absolute;
            internal bool Reached;
            internal float Share = 1f;
            internal float Blockable = -1f;
        }

        /// <summary>
        /// The list is shared by every patch and searched by reference identity of the HitData, not
        /// by its contents.
        /// </summary>
        private static readonly List<Pending> Waiting = new List<Pending>();

        /// <summary>
        /// Searches from the end, so if the same HitData was added twice the newest record is
        /// returned.
        /// </summary>
        private static Pending Find(HitData hit)
        {
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(Waiting[i].Hit, hit))
                {
                    return Waiting[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Removes only the newest matching record, the same one Find returns.
        /// </summary>
        private static void Forget(HitData hit)
        {
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(Waiting[i].Hit, hit))
                {
                    Waiting.RemoveAt(i);
                    return;
                }
            }
        }

        // Damage of this type left after the target's component resistance, so armor/resistance/
        // weakness cannot be bypassed by routing the hit through a status effect.
        private static float Resisted(Character target, bool fire, float amount)
        {
            if (amount <= 0f)
            {
                return 0f;
            }
            // A throwaway hit holds only this one element, so ApplyResistance reflects the
            // target's modifier for that type alone. Fire then also passes through the perk
            // factor; poison does not.
            HitData probe = new HitData();
            if (fire) probe.m_damage.m_fire = amount; else probe.m_damage.m_poison = amount;
            HitData.DamageModifier modifier;
            probe.ApplyResistance(target.GetDamageModifiers(), out modifier);
            if (!fire) return probe.m_damage.m_poison;
            return probe.m_damage.m_fire * LevelPerks.FireTakenFactor(target);
        }

        /// <summary>
        /// Same probe for lightning, with no perk factor; it resists the boss lightning bolt's
        /// direct damage.
        /// </summary>
        private static float ResistedLightning(Character target, float amount)
        {
            if (amount <= 0f)
            {
                return 0f;
            }
            HitData probe = new HitData();
            probe.m_damage.m_lightning = amount;
            HitData.DamageModifier modifier;
            probe.ApplyResistance(target.GetDamageModifiers(), out modifier);
            return probe.m_damage.m_lightning;
        }

        private static void Apply(Character target, bool fire, float total)
        {
            total = Resisted(target, fire, total);
            // Below 0.1 after resistance, no effect is added or changed.
            if (total < 0.1f)
            {
                return;
            }
            // Damage is spread over DotSeconds rounded, with at least one tick: 30 over 5 seconds
            // gives 5 ticks of 6, and 0.3 seconds still gives one tick of 30.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(Affixes.DotSeconds));
            float perTick = total / ticks;
            SEMan man = target.GetSEMan();
            if (man == null)
            {
                return;
            }
            if (fire)
            {
                if (BurnLeft == null || BurnPerHit == null || BurnTimer == null)
                {
                    return;
                }
                SE_Burning burning = man.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                // Checked before adding, so a freshly added effect never counts as running.
                bool alive = burning != null && BurnLeft(burning) > 0f;
                if (burning == null)
                {
                    burning = man.AddStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                }
                if (burning == null)
                {
                    return;
                }
                if (alive)
                {
                    // Ticks do not stack. The stronger per-tick value wins and the remaining total
                    // resets to a full run: a running 8 per tick against a new 6 keeps 8 and sets
                    // 40 left over 5 ticks.
                    perTick = Mathf.Max(perTick, BurnPerHit(burning));
                }
                BurnPerHit(burning) = perTick;
                BurnLeft(burning) = perTick * ticks;
                Renew(burning, BurnTimer(burning), burning.m_damageInterval, ticks);
                return;
            }
            if (PoisonLeft == null || PoisonPerHit == null || PoisonTimer == null)
            {
                return;
            }
            SE_Poison infection = man.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
            // GetRemaningTime of the status effect; the timer is how long until the next tick.
            bool running = infection != null && infection.GetRemaningTime() > 0f;
            if (infection == null)
            {
                infection = man.AddStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
            }
            if (infection == null)
            {
                return;
            }
            if (running)
            {
                perTick = Mathf.Max(perTick, PoisonPerHit(infection));
            }
            PoisonPerHit(infection) = perTick;
            PoisonLeft(infection) = perTick * ticks;
            Renew(infection, PoisonTimer(infection), infection.m_damageInterval, ticks);
        }

        // Keep ticking until the whole outstanding amount is gone. The status effect's own ttl
        // (extra seconds past the last tick) is relative, so it has to follow the reset tick.
        private static void Renew(StatusEffect effect, float timer, float interval, int ticks)
        {
            interval = Mathf.Max(0.1f, interval);
            // Example: 0.4 s to the next tick, interval 1 and 5 ticks give ttl 0.4 + 4.5 = 4.9,
            // which ends half an interval after the last tick. The 0.1 floor keeps even a single
            // tick's ttl above zero.
            effect.m_ttl = Mathf.Max(0f, timer) + (ticks - 0.5f) * interval;
            effect.ResetTime();
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TakePatch
        {
            /// <summary>
            /// Runs first among prefixes, so the tag is replaced before any other patch reads
            /// m_hitType.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null || !AffixDots.IsTag(hit.m_hitType))
                {
                    return;
                }
                HitData.HitType original = hit.m_hitType;
                // From here on the game handles this as an ordinary enemy hit; the tag survives
                // only in the local variable.
                hit.m_hitType = HitData.HitType.EnemyHit;
                Pending pending = new Pending { Hit = hit, Target = __instance };
                bool boss = false;
                switch (original)
                {
                    case HitPoisonTag:
                    {
                        // This tag's amount comes from the attacker's affix setting, not from the
                        // hit. With no attacker it stays 0 and no record is kept.
                        Character attacker = hit.GetAttacker();
                        pending.Absolute = attacker != null
                            ? Affixes.Amount(Affixes.HitPoisonDamage?.Value, AffixEffects.MobHit(attacker))
                            : 0f;
                        break;
                    }
                    case CloudTag:
                        pending.Absolute = hit.m_damage.m_poison;
                        // Zeroing the element keeps it out of the direct hit, so it arrives only
                        // as ticks.
                        hit.m_damage.m_poison = 0f;
                        break;
                    case BlastTag:
                    case SpellTag:
                        pending.Fire = true;
                        pending.Absolute = hit.m_damage.m_fire;
                        hit.m_damage.m_fire = 0f;
                        break;
                    case CocoonTag:
                        boss = true;
                        pending.Absolute = hit.m_damage.m_poison;
                        hit.m_damage.m_poison = 0f;
                        break;
                    case FireballTag:
                        boss = true;
                        pending.Fire = true;
                        pending.Absolute = hit.m_damage.m_fire;
                        hit.m_damage.m_fire = 0f;
                        // The fireball's plain damage is counted as fire and resisted here, and it
                        // is zero while boss abilities are off.
                        hit.m_damage.m_damage = BossAbilities.Enabled ? AffixDots.Resisted(__instance, true, hit.m_damage.m_damage) : 0f;
                        break;
                    case LightningTag:
                        boss = true;
                        // Lightning leaves Absolute at 0, so it only changes the direct damage and
                        // never queues ticks.
                        hit.m_damage.m_damage = BossAbilities.Enabled ? AffixDots.ResistedLightning(__instance, hit.m_damage.m_damage) : 0f;
                        break;
                }
                if (boss)
                {
                    // Both the direct part and the delayed amount go through the boss armor and
                    // cap helpers, with separate limits for the hit and for the ticks.
                    hit.m_damage.m_damage = BossAbilities.Capped(__instance, BossAbilities.ThroughArmor(__instance, hit.m_damage.m_damage), BossAbilities.SpellHitMaxHealth);
                    pending.Absolute = BossAbilities.Capped(__instance, BossAbilities.ThroughArmor(__instance, pending.Absolute), BossAbilities.SpellDotMaxHealth);
                }
                // A record is kept only when the relevant toggle is on and something is left;
                // otherwise whatever was stripped from the hit is not dealt at all.
                if ((boss ? BossAbilities.Enabled : Affixes.Enabled) && pending.Absolute > 0f)
                {
                    Waiting.Add(pending);
                }
            }

            private static void Postfix(Character __instance, HitData hit)
            {
                // Runs after the original body. The record is removed first in every case, and
                // ticks follow only if ApplyDamage ran for this same target and it is still alive.
                Pending pending = hit != null ? Find(hit) : null;
                if (pending == null)
                {
                    return;
                }
                Forget(hit);
                if (pending.Reached && ReferenceEquals(pending.Target, __instance) && !__instance.IsDead())
                {
                    // Example: 30 stripped, with a block leaving a fifth of the blockable damage,
                    // gives Share 0.2, so 6 goes to Apply before resistance.
                    Apply(__instance, pending.Fire, pending.Absolute * pending.Share);
                }
            }

            /// <summary>
            /// Harmony calls a finalizer even when the original throws, so a record never outlives
            /// its call; after a normal Postfix, Forget finds nothing.
            /// </summary>
            private static void Finalizer(HitData hit)
            {
                if (hit != null)
                {
                    Forget(hit);
                }
            }
        }

        // How much of the blockable part of the hit made it past a Block.
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class BlockPatch
        {
            /// <summary>
            /// Stores the blockable total before the block, so the Postfix can compare it with what
            /// remains.
            /// </summary>
            private static void Prefix(HitData hit)
            {
                Pending pending = hit != null ? Find(hit) : null;
                if (pending != null)
                {
                    pending.Blockable = hit.GetTotalBlockableDamage();
                }
            }

            private static void Postfix(HitData hit)
            {
                Pending pending = hit != null ? Find(hit) : null;
                if (pending != null && pending.Blockable > 0f)
                {
                    // Share is multiplied by the ratio of remaining to original blockable damage,
                    // clamped to 0..1. A hit with no blockable part leaves Share untouched.
                    pending.Share *= Mathf.Clamp01(hit.GetTotalBlockableDamage() / pending.Blockable);
                }
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class ReachPatch
        {
            /// <summary>
            /// Reached is set only if the game gets as far as ApplyDamage for this hit on the
            /// recorded target; hits that stop earlier give no ticks.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                Pending pending = hit != null ? Find(hit) : null;
                if (pending != null && ReferenceEquals(pending.Target, __instance))
                {
                    pending.Reached = true;
                }
            }
        }
    }
}

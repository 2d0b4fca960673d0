using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Shared plumbing for the casted abilities that deal damage: the damage hit data and
    // the targeting, so the individual spells only decide where the hit lands and what
    // effects it carries.
    internal static class AbilityHits
    {
        // A hit of the given damage types off the player: the skill, its gains and the
        // item level ride on it.
        internal static HitData Make(Player player, HitData.DamageTypes damage, Skills.SkillType skill,
            float push, ItemDrop.ItemData item)
        {
            HitData hit = new HitData
            {
                m_damage = damage,
                m_skill = skill,
                m_skillLevel = player.GetSkillLevel(skill),
                m_skillRaiseAmount = 1f,
                m_pushForce = push,
                m_dodgeable = true,
                m_blockable = true,
                m_hitType = HitData.HitType.PlayerHit
            };
            // A missing item counts as level 1.
            hit.m_itemLevel = (short)(item?.m_quality ?? 1);
            hit.SetAttacker(player);
            return hit;
        }

        private static readonly AccessTools.FieldRef<StatusEffect, int> NameHash = Shared.FieldRef<StatusEffect, int>("m_nameHash");

        // A copy of a stock effect's configuration under its own object, so the copy can
        // be tuned without changing the prefab everything shares. Reference fields stay
        // shared with the source.
        internal static T CloneEffect<T>(T source, string name) where T : StatusEffect => CloneEffectAs<T, T>(source, name);

        // The copy may be of a derived class: the fields of T and its bases are copied,
        // the derived class's own fields keep their defaults.
        internal static TOut CloneEffectAs<T, TOut>(T source, string name)
            where T : StatusEffect
            where TOut : T
        {
            TOut copy = ScriptableObject.CreateInstance<TOut>();
            if (source != null)
            {
                for (Type type = typeof(T); type != null && type != typeof(ScriptableObject); type = type.BaseType)
                {
                    foreach (System.Reflection.FieldInfo field in type.GetFields(
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        // A shallow copy: lists, effect lists and icons stay the same objects as
                        // the source's, so changing their contents changes the stock effect too.
                        field.SetValue(copy, field.GetValue(source));
                    }
                }
            }
            copy.name = name;
            // The name hash is derived from the base name, which just changed underneath.
            if (NameHash != null)
            {
                // Zero makes the copy compute its hash again from the new name; left as it was, it
                // would still match the source effect's hash.
                NameHash(copy) = 0;
            }
            return copy;
        }

        // Every living non-player enemy of the player within radius of the center.
        internal static List<Character> EnemiesAround(Player player, Vector3 center, float radius)
        {
            List<Character> all = new List<Character>();
            Character.GetCharactersInRange(center, radius, all);
            // The caster, players, the dead and anything the game does not count as the caster's
            // enemy are dropped, so tames and neutral creatures are not hit.
            all.RemoveAll(c => c == null || c == player || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(player, c));
            return all;
        }
    }
}

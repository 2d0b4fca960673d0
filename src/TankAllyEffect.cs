using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    internal sealed class TankAllyEffect : SE_Stats
    {
        // The level carries the duration in tenths of a second in its lowest four digits and the
        // armor percent above them.
        private float _armorShare;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0)
            {
                m_ttl = (itemLevel % 10000) / 10f;
                // Integer division strips the duration digits before scaling. Level 150200 gives a
                // ttl of 20 s (200 tenths) and an armor share of 0.15.
                _armorShare = (itemLevel / 10000) / 100f;
            }
            // skillLevel here carries the stamina percent: 20 gives a multiplier of 1.2, and 0 or
            // less gives 1.
            m_staminaRegenMultiplier = skillLevel <= 0f ? 1f : 1f + skillLevel / 100f;
            // Any slow of the tank itself is set by Give after the effect is added.
            m_speedModifier = 0f;

            var lines = new List<string>();
            if (_armorShare > 0f) lines.Add(string.Format(Levels.L("Gear armor +{0}%", "Броня вещей +{0}%"), Levels.Num(_armorShare * 100f)));
            m_tooltip = string.Join("\n", lines.ToArray());
        }

        public override void ModifyArmorMods(ref float armor)
        {
            base.ModifyArmorMods(ref armor);
            if (_armorShare <= 0f) return;
            // A share of the carrier's own gear armor.
            if (this.m_character is Player carrier) armor += Mathf.Round(ShieldWall.GearArmor(carrier) * _armorShare);
        }

        // Gives the effect to every player around the tank: the tank gets its own armor percent, everyone
        // else the shared one, and all of them the stamina bonus. A positive slow is applied to the tank only.
        internal static void Give(Player tank, int hash, float radius, float seconds, float tankArmorPercent, float allArmorPercent,
            float staminaPercent, float tankSlowPercent = 0f)
        {
            // Clamped to 1..9999 tenths, because the duration may use only the lowest four digits
            // of the level. Times over 999.9 s are capped.
            int ttl = Mathf.Clamp(Mathf.RoundToInt(seconds * 10f), 1, 9999);
            foreach (Character person in PriestHeal.AlliesAround(tank, tank.transform.position, radius))
            {
                if (!person.IsPlayer()) continue;
                float armor = person == tank ? tankArmorPercent : allArmorPercent;
                // Armor is rounded and clamped to 0..9999 percent so the sum fits in an int and
                // the digits stay separate. 15% and 20 s give 150200.
                int level = ttl + Mathf.Clamp(Mathf.RoundToInt(armor), 0, 9999) * 10000;
                person.GetSEMan()?.AddStatusEffect(hash, true, level, staminaPercent);
            }
            if (tankSlowPercent <= 0f) return;
            // The slow is set on the tank's own instance after AddStatusEffect, because SetLevel
            // clears it. It is capped at 90%.
            if (((Character)tank).GetSEMan()?.GetStatusEffect(hash) is SE_Stats own) own.m_speedModifier = -Mathf.Clamp(tankSlowPercent, 0f, 90f) / 100f;
        }
    }
}

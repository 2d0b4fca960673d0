using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace QUAVETO
{
    internal sealed class Riposte : BuffAbility
    {
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = Shared.FieldRef<Humanoid, float>("m_blockTimer");

        private static Riposte _instance;

        internal Riposte() : base("Riposte", "ability_riposte")
        {
            _instance = this;
        }

        protected override float DefaultCost => 30f;
        protected override float DefaultCooldown => 15f;
        protected override float DefaultSeconds => 5f;
        protected override float DefaultCooldownCutPerRank => 2f;
        protected override float DefaultTalentCost => 40f;
        protected override float DefaultTalentSeconds => 8f;
        protected override string English => "Riposte";
        protected override string Russian => "Контрудар";

        internal static bool ForcesParry(Player player)
        {
            // Blade Dance grants it while it lasts; a riposte window and a dance may overlap.
            return (_instance != null && _instance.IsOn(player)) || BladeDance.IsDancing(player);
        }

        /// <summary>
        /// A level factor of 1.5 gives a bonus of 0.5; a factor of 1 or less gives none.
        /// </summary>
        protected override void Configure(SE_Stats effect, Player player)
        {
            // The timed-block bonus grows with the amulet's level factor.
            effect.m_timedBlockBonus = Mathf.Max(0f, Abilities.LevelFactor(player) - 1f);
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class ParryPatch
        {
            // While a parry is forced, a running block timer is reset so the block counts as timed.
            private static void Prefix(Humanoid __instance)
            {
                // Only the local player is handled. If the field couldn't be bound, nothing is
                // changed.
                if (BlockTimer == null || _instance == null
                    || !(__instance is Player player) || player != Player.m_localPlayer)
                    return;
                // A negative timer is left as it is; only a timer at zero or above is reset.
                if (BlockTimer(__instance) >= 0f && ForcesParry(player))
                    BlockTimer(__instance) = 0f;
            }
        }
    }
}

/*
 * Adds a worn-amulet passive that multiplies incoming damage and speeds up health and stamina
 * regeneration. Three Harmony patches do the work, and all of them read the single static Instance
 * that the constructor sets. The damage prefix scales the HitData before Character.RPC_Damage
 * processes it, and only for the local player wearing the class's amulet. The two regen postfixes
 * multiply the game's regen multipliers by RegenFactor, which also covers a player whose class
 * talents are active instead of the amulet. Every setting read falls back to its default until
 * BindExtra has bound the entries.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// While the amulet is worn, health and stamina regenerate faster, but damage taken is multiplied. With the class's talents active instead, the talent's
    /// berserk regen applies.</summary>
    internal sealed class Berserk : PassiveAbility
    {
        /// <summary>
        /// Set by the constructor; the static patches do nothing while it is null, and constructing
        /// another Berserk would point them at the newer one.
        /// </summary>
        internal static Berserk Instance;
        private ConfigEntry<float> _regen;
        private ConfigEntry<float> _taken;

        internal Berserk() : base("Berserk", "passive_berserk")
        {
            Instance = this;
        }

        protected override string English => "Berserk";
        protected override string Russian => "Берсерк";
        protected override string SummaryEn => "+25% health and stamina regen, +10% damage taken.";
        protected override string SummaryRu => "+25% к регену здоровья и выносливости, +10% получаемого урона.";
        protected override float DefaultAdrenalineChance => 10f;

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            // Range 0–300; the default 25 makes the regen factor 1.25 before any boost.
            _regen = ConfigCategories.BindConfig(config, section, "PassiveRegenPercent", 25f,
                "EN: Percent faster health and stamina regeneration. RU: На сколько процентов быстрее восстанавливаются здоровье и выносливость.",
                true, order++, new AcceptableValueRange<float>(0f, 300f), null, null);
            // Range 0–100; the default 10 turns a 50-point hit into 55.
            _taken = ConfigCategories.BindConfig(config, section, "PassiveDamageTakenPercent", 10f,
                "EN: Percent more damage taken. RU: На сколько процентов больше получаемый урон.",
                true, order++, new AcceptableValueRange<float>(0f, 100f), null, null);
        }

        /// <summary>The regen factor: the passive's own while worn, else the class talent's berserk regen for the local player, else 1.</summary>
        private float RegenFactor(Character character)
        {
            if (ActiveFor(character))
            {
                // Worked example: 25% with Boost 2 gives 1 + 0.25 × 2 = 1.5. The fallback of 25
                // only matters before BindExtra has run.
                return 1f + (_regen?.Value ?? 25f) / 100f * Boost;
            }
            Player player = character as Player;
            // The talent branch applies only to the local player, with the passive switched on and
            // the active talents belonging to this passive's class. Anyone else gets a neutral 1.
            if (player == null || player != Player.m_localPlayer || !On || Class == null || ClassTalents.Active?.Class != Class)
            {
                return 1f;
            }
            // The talent's regen is read as a percent and is not scaled by Boost.
            return 1f + SwordsmanTalents.BerserkRegen / 100f;
        }

        internal void Taken(HitData hit)
        {
            // Multiplies the hit by 1 + percent / 100, which is 1.1 at the default 10.
            hit.ApplyModifier(1f + (_taken?.Value ?? 10f) / 100f);
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TakenPatch
        {
            /// <summary>
            /// As a prefix, the enlarged hit is what RPC_Damage goes on to process.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only the wearer of the amulet takes more; the talent has no such price.
                if (Instance != null && hit != null && Instance.ActiveFor(__instance))
                {
                    Instance.Taken(hit);
                }
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        private static class HealthRegenPatch
        {
            private static void Postfix(Character ___m_character, ref float regenMultiplier)
            {
                if (Instance != null)
                {
                    // The factor multiplies, so it stacks multiplicatively with any other factor
                    // applied to the same multiplier.
                    regenMultiplier *= Instance.RegenFactor(___m_character);
                }
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
        private static class StaminaRegenPatch
        {
            private static void Postfix(Character ___m_character, ref float staminaMultiplier)
            {
                if (Instance != null)
                {
                    // This is the same factor as for health, so both regens scale alike.
                    staminaMultiplier *= Instance.RegenFactor(___m_character);
                }
            }
        }
    }
}

/*
 * Grants the local amulet wearer extra maximum eitr and faster health regeneration. Two Harmony
 * postfixes do this, both reading the static Instance that the constructor sets. Each one gates on
 * ActiveFor and scales its configured amount by Boost. Unlike Berserk, there is no talent branch
 * here, so without the amulet neither patch changes anything.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>While the amulet is worn: more max eitr and faster health regen.</summary>
    internal sealed class SoulHarvest : PassiveAbility
    {
        /// <summary>
        /// Set by the constructor; both patches do nothing while it is null.
        /// </summary>
        internal static SoulHarvest Instance;
        private ConfigEntry<float> _eitr;
        private ConfigEntry<float> _regen;

        internal SoulHarvest() : base("SoulHarvest", "passive_soul_harvest")
        {
            Instance = this;
        }

        protected override string English => "Soul Harvest";
        protected override string Russian => "Жатва душ";
        protected override string SummaryEn => "+30 max eitr and +25% health regeneration.";
        protected override string SummaryRu => "+30 к запасу эйтра и +25% к восстановлению здоровья.";
        /// <summary>
        /// With a zero default chance, RollAdrenaline would grant nothing unless the setting is
        /// raised.
        /// </summary>
        protected override float DefaultAdrenalineChance => 0f;

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            // Range 0–500, added flat to max eitr before the boost.
            _eitr = ConfigCategories.BindConfig(config, section, "PassiveEitr", 30f,
                "EN: Max eitr added while the amulet is worn. RU: Сколько запаса эйтра прибавляется, пока надет амулет.",
                true, order++, new AcceptableValueRange<float>(0f, 500f), null, null);
            _regen = ConfigCategories.BindConfig(config, section, "PassiveHealthRegen", 25f,
                "EN: Percent faster health regeneration while the amulet is worn. RU: На сколько процентов быстрее восстанавливается здоровье, пока надет амулет.",
                true, order++, new AcceptableValueRange<float>(0f, 500f), null, null);
        }

        /// <summary>Adds to the max eitr that Player.GetTotalFoodValue reports while the amulet is worn.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static class EitrPatch
        {
            private static void Postfix(Player __instance, ref float eitr)
            {
                if (Instance != null && Instance.ActiveFor(__instance))
                {
                    // Negative values clamp to 0; the default 30 with Boost 1.5 adds 45 eitr.
                    eitr += Mathf.Max(0f, Instance._eitr?.Value ?? 30f) * Instance.Boost;
                }
            }
        }

        /// <summary>Adds to SEMan.ModifyHealthRegen's multiplier while the amulet is worn.</summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        private static class HealthRegenPatch
        {
            private static void Postfix(Character ___m_character, ref float regenMultiplier)
            {
                if (Instance != null && Instance.ActiveFor(___m_character))
                {
                    // The bonus is added, not multiplied. At 25% it adds 0.25, so a multiplier of
                    // 1.5 becomes 1.75 rather than 1.875.
                    regenMultiplier += Mathf.Max(0f, Instance._regen?.Value ?? 25f) / 100f * Instance.Boost;
                }
            }
        }
    }
}

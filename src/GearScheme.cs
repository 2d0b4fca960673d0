/*
 * Binds one synced enum setting that chooses between the game's own gear numbers and tier-based
 * ones. It exposes that choice as the Vanilla flag, which is true before Bind has run. Each change
 * of the value reapplies crossbows, boss gear recipes and armor levels, in that order.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;

namespace QUAVETO
{
    // The two schemes of gear numbers: the game's own, or the mod's by tier.
    internal enum GearDamage { Vanilla, Mod }

    // One synced toggle for the numbers of weapons, armor, shields, arrows and bolts.
    internal static class GearScheme
    {
        private static ConfigEntry<GearDamage> _mode;

        /// <summary>
        /// An unbound entry counts as Vanilla, so callers that run before Bind get the game's
        /// numbers.
        /// </summary>
        internal static bool Vanilla => (_mode?.Value ?? GearDamage.Vanilla) == GearDamage.Vanilla;

        internal static void Bind(ConfigFile config)
        {
            _mode = ConfigCategories.BindConfig(config, "Difficulty", "GearDamage", GearDamage.Vanilla,
                "EN: Numbers of weapons, armor, shields, arrows and bolts. Vanilla: as the game has them (base and growth per level), the Forge of Potential without a level cap where an attempt costs more idols the higher the level ([ForgeOfPotential] IdolCostByLevel), arrows and bolts growing with their bow or crossbow; the harder presets are met with the Gems of the Aesir that chieftains drop. Mod: base and growth by the gear's tier ([Balance.Gear]: the Auto curve or the *ByTier lists), level caps by tier ([ForgeOfPotential] MaxLevelByTier), one idol per attempt. Applies at once, items already made follow. The server value wins. RU: Числа оружия, брони, щитов, стрел и болтов. Vanilla (Ванильный): как в игре (база и рост за уровень), Кузница возможностей без предела уровней, где попытка стоит тем больше идолов, чем выше уровень ([ForgeOfPotential] IdolCostByLevel), стрелы и болты растут вместе с луком или арбалетом; тяжёлые пресеты закрываются Самоцветами асов с вожаков. Mod (Модовый): база и рост по тиру снаряжения ([Balance.Gear]: кривая Auto или списки *ByTier), пределы уровней по тиру ([ForgeOfPotential] MaxLevelByTier), один идол за попытку. Действует сразу, уже сделанные вещи тоже. Решает сервер.",
                synced: true, order: 2);
            // Runs on every value change, so already-made items and recipes follow without a
            // restart.
            _mode.SettingChanged += (_, __) => Changed();
        }

        private static void Changed()
        {
            Crossbows.Apply();
            BossGear.EnsureRecipes();
            ArmorLevels.Apply();
        }
    }
}

/*
 * Rescales the base damage, armor, block power and per-level growth of craftable gear by the tier
 * of each recipe, and writes the new values straight into the shared item data of the live
 * ObjectDB. Bind creates the config entries and hooks their change events, so most changes rerun
 * Apply; Apply walks the recipes once per shared data and sends each item to the ammo, cape,
 * shield, armor or weapon handling. Tier percents come either from the manual lists or from an
 * Auto curve chained across reference items, and the curve is cached until a setting clears it.
 * The Bases, Original and OriginalDamage tables keep the values seen before the first write, so
 * repeated runs scale from those and do not compound. Two Harmony patches carry a growth factor
 * from FireProjectileBurst into the ammo's GetDamage result for one burst, and the batch methods
 * fold Apply calls made in one frame into a single run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>How a per-level list reads: fixed points a level, or percent of the item's own base.</summary>
    internal enum UpgradeMode { Fixed, Percent }

    /// <summary>Where the tier percents come from: the Auto curve or the manual lists.</summary>
    internal enum GearCurve { Auto, Manual }

    /// <summary>
    /// Scales the base values and the per-level growth of weapons, armor, shields, ammo and capes by the tier of their
    /// recipe when GearDamage = Mod. The tier percents come either from the Auto curve (LevelPercent, ChainLevel and
    /// one reference item per tier) or from the manual lists. Arrows and bolts can follow the level of their launcher
    /// and be capped at its tier.
    /// </summary>
    internal static class ArmorLevels
    {

        /// <summary>
        /// Length of every per-tier list, array and reference list, so tier indices run from 0 to
        /// 7; Factor gives 1 for any tier outside that range.
        /// </summary>
        internal const int Tiers = 8;
        internal const string Section = "Balance.Gear";
        private const string OldSection = "ForgeOfPotential";
        /// <summary>
        /// Keys handed to ConfigCategories.MoveKey in Bind, each under the same name in OldSection
        /// and Section; the moves run before any BindConfig call.
        /// </summary>
        private static readonly string[] MovedKeys = new[] {
            "ArmorUpgradeMode", "ArmorPerLevelByTier", "ArmorPercentPerLevelByTier",
            "WeaponUpgradeMode", "WeaponPerLevelByTier", "WeaponPercentPerLevelByTier",
            "WeaponBasePercentByTier", "ArmorBasePercentByTier", "ShieldBasePercentByTier", "ShieldPercentPerLevelByTier",
            "AmmoTierByItem", "WeaponBasePercentByItem", "ShieldBasePercentByItem",
            "AmmoFollowsWeaponLevel", "CapeArmorPerLevel" };
        // Batch coalescing: Apply() runs once at the end of a batch.
        private static int _batchFrame = -1;
        /// <summary>
        /// Set by Apply when it is called in the frame a batch began. EndBatch runs Apply once if
        /// it is set, and EndBatch and FinishBatch both reset it.
        /// </summary>
        private static bool _batchPending;
        /// <summary>
        /// Read through AutoCurveOn, which counts an unbound entry as Manual; changing it goes
        /// through CurveChanged and drops the cached curve.
        /// </summary>
        private static ConfigEntry<GearCurve> _curve;
        private static ConfigEntry<float> _levelPercent;
        private static ConfigEntry<int> _chainLevel;
        /// <summary>
        /// Comma lists of eight prefab names each, read by References, from which Auto chains the
        /// tier percents.
        /// </summary>
        private static ConfigEntry<string> _weaponRef;
        private static ConfigEntry<string> _armorRef;
        private static ConfigEntry<string> _shieldRef;
        /// <summary>
        /// Read only by AmmoCap. A change only clears LauncherFactors and does not rerun Apply.
        /// </summary>
        private static ConfigEntry<bool> _ammoCapped;
        /// <summary>The curve made from the two numbers; cleared whenever one of them or a reference item changes.</summary>
        private static AutoCurve _auto;
        /// <summary>
        /// Per-tier base percents for weapons, armor and shields, indexed 0 to 7, with tier 0 set
        /// to 100 by Auto.
        /// </summary>
        private sealed class AutoCurve
        {
            internal float[] Weapon;
            internal float[] Armor;
            internal float[] Shield;
        }
        /// <summary>
        /// Help text appended to each per-tier list description, in both languages. It also states
        /// the rule that Factor and Apply keep: 0 leaves a tier as the game has it.
        /// </summary>
        private const string TierHelpEn = "comma-separated from tier 0: Meadows, Black Forest, Swamp, Mountains, Plains, "
            + "Mistlands, Ashlands, Deep North; 0 keeps the game's value for that tier";
        private const string TierHelpRu = "через запятую с тира 0: Луга, Чёрный лес, Болото, Горы, Равнины, "
            + "Туманные земли, Пепельные земли, Глубокий Север; 0 — оставить значение игры для этого тира";
        /// <summary>
        /// Growth modes and per-level lists. When the Auto curve is on outside the Vanilla scheme,
        /// Apply ignores them and uses Percent mode with LevelPercent.
        /// </summary>
        private static ConfigEntry<UpgradeMode> _armorMode;
        private static ConfigEntry<string> _perLevel;
        private static ConfigEntry<string> _armorPercent;
        private static ConfigEntry<UpgradeMode> _weaponMode;
        private static ConfigEntry<string> _weaponFixed;
        private static ConfigEntry<string> _weaponPercent;
        /// <summary>
        /// Base percent lists. BasePercents swaps them for the Auto curve's arrays when the curve
        /// is on and built, and it picks the array by comparing against these exact entries.
        /// </summary>
        private static ConfigEntry<string> _weaponBase;
        private static ConfigEntry<string> _armorBase;
        private static ConfigEntry<string> _shieldBase;
        private static ConfigEntry<string> _shieldPercent;
        private static ConfigEntry<string> _ammoTiers;
        /// <summary>
        /// Parsed form of AmmoTierByItem. AmmoTier builds it on first use, and a change to that
        /// entry sets it back to null.
        /// </summary>
        private static Dictionary<string, int> _ammoTierMap;
        private static ConfigEntry<string> _weaponByItem;
        private static ConfigEntry<string> _shieldByItem;
        /// <summary>
        /// Parsed by-item maps, where null means they must be rebuilt. Apply and LauncherFactor
        /// rebuild them from their entries, and a change to an entry nulls its map.
        /// </summary>
        private static Dictionary<string, float> _weaponByItemMap;
        private static Dictionary<string, float> _shieldByItemMap;
        private static ConfigEntry<bool> _ammoFollows;
        private static ConfigEntry<float> _capePerLevel;
        /// <summary>
        /// The ammo item of the burst in progress. The burst prefix sets it only when the growth
        /// differs from 1, and the damage postfix scales GetDamage results of this exact instance
        /// while it is set.
        /// </summary>
        private static ItemDrop.ItemData _burstAmmo;
        private static ConfigEntry<float> _meleeBonus;
        /// <summary>
        /// Accessors to Attack's m_character, m_weapon and m_ammoItem fields; the burst prefix does
        /// nothing if any of them is null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = Shared.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = Shared.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackAmmo = Shared.FieldRef<Attack, ItemDrop.ItemData>("m_ammoItem");
        /// <summary>
        /// Each launcher's base factor, keyed by shared data. Apply, CurveChanged and an
        /// AmmoCappedByLauncher change clear it, so it is rebuilt after the percents change.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, float> LauncherFactors =
            new Dictionary<ItemDrop.ItemData.SharedData, float>();

        /// <summary>
        /// Prefix and finalizer around Attack.FireProjectileBurst. The prefix works out the ammo's
        /// factor for the shot, and the finalizer clears it whether the method returns or throws,
        /// so later GetDamage calls are not scaled.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class AmmoBurstPatch
        {
            private static void Prefix(Attack __instance)
            {
                // Cleared first so that a burst skipped by the checks below does not reuse the
                // ammo of an earlier burst.
                _burstAmmo = null;

                // Only attacks by a Player are scaled; bursts from other characters leave the
                // ammo's damage as it is.
                if (AttackAmmo == null || AttackWeapon == null || AttackCharacter == null
                    || !(AttackCharacter(__instance) is Player))
                {
                    return;
                }

                ItemDrop.ItemData ammo = AttackAmmo(__instance);
                ItemDrop.ItemData launcher = AttackWeapon(__instance);
                if (ammo?.m_shared == null || launcher?.m_shared == null)
                {
                    return;
                }

                // The launcher's growth over its level 1 (only while AmmoFollowsWeaponLevel is on)
                // times the tier cap. For example, a bow at 1.5 times its level-1 damage firing
                // ammo capped at 0.8 gives 1.5 × 0.8 = 1.2.
                float growth = (_ammoFollows != null && _ammoFollows.Value ? Growth(launcher) : 1f)
                               * AmmoCap(ammo, launcher);
                // A factor within 0.0001 of 1 leaves _burstAmmo null, so the damage postfix does
                // nothing for that shot.
                if (Mathf.Abs(growth - 1f) > 0.0001f)
                {
                    _burstAmmo = ammo;
                    _burstGrowth = growth;
                }
            }

            private static void Finalizer()
            {
                _burstAmmo = null;
            }
        }

        /// <summary>
        /// Postfix on ItemData.GetDamage(int, float). It multiplies the eight combat types of the
        /// result by _burstGrowth for the ammo instance recorded by the burst prefix, and leaves
        /// chop and pickaxe damage as returned.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
            new Type[] { typeof(int), typeof(float) })]
        private static class AmmoDamagePatch
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                // Compares against the recorded instance, so GetDamage calls on any other item
                // during the burst, the launcher among them, pass through unchanged.
                if (_burstAmmo == null || __instance != _burstAmmo)
                {
                    return;
                }

                float factor = _burstGrowth;
                __result.m_blunt *= factor;
                __result.m_slash *= factor;
                __result.m_pierce *= factor;
                __result.m_fire *= factor;
                __result.m_frost *= factor;
                __result.m_lightning *= factor;
                __result.m_poison *= factor;
                __result.m_spirit *= factor;
            }
        }

        /// <summary>
        /// Until Bind runs, every entry is null and the getters fall back to built-in defaults:
        /// Manual curve, Fixed modes, 8 percent a level and chain level 20.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            foreach (string key in MovedKeys)

            {
                ConfigCategories.MoveKey(config, OldSection, key, Section, key);
            }
            _curve = ConfigCategories.BindConfig(config, Section, "Curve", GearCurve.Auto,
                "EN: Only with [Difficulty] GearDamage = Mod. How the tier percents of weapons, armor and shields are "
                + "made. "
                + "Auto: from two numbers, LevelPercent and ChainLevel, and the reference items of each tier "
                + "(WeaponReferenceByTier, ArmorReferenceByTier, ShieldReferenceByTier): the Meadows reference stays as "
                + "the game has it, and each next tier gets the percent that makes its reference at level 2 as strong "
                + "as the reference of the tier before at ChainLevel; every tier then grows LevelPercent of its base "
                + "a level. The percents made are written to the log and to the g3a3balance report. "
                + "Manual: the lists below (*BasePercentByTier, the upgrade modes and the per-level lists) as they are. "
                + "A change applies at once, items already made follow. The server value wins. RU: Только при "
                + "[Difficulty] GearDamage = Mod. Как считаются проценты тиров оружия, брони и щитов. Auto (Авто): из "
                + "двух чисел, LevelPercent и ChainLevel, и эталонных вещей каждого тира (WeaponReferenceByTier, "
                + "ArmorReferenceByTier, ShieldReferenceByTier): эталон Лугов остаётся как в игре, а каждый следующий "
                + "тир получает процент, при котором его эталон на 2-м уровне равен эталону прошлого тира на уровне "
                + "ChainLevel; затем каждый тир растёт на LevelPercent от своей базы за уровень. Посчитанные проценты "
                + "пишутся в лог и в отчёт g3a3balance. Manual (Вручную): списки ниже (*BasePercentByTier, режимы роста "
                + "и списки за уровень) как есть. Действует сразу, уже сделанные вещи тоже. Решает сервер.",
                synced: true, order: 1);
            // The range 0.5 to 100 is enforced again in LevelPercent. With 8, level 20 is 1 + 0.08
            // × 19 = 2.52 times level 1, which is the value WeaponAt computes.
            _levelPercent = ConfigCategories.BindConfig(config, Section, "LevelPercent", 8f,
                "EN: Curve Auto: percent of its own base a weapon, an armor piece or a shield gains every upgrade "
                + "level, the same in every tier (8: level 20 is 2.52 times level 1). Armor and block are whole "
                + "numbers, at least 1 a level. Arrows and bolts grow with their launcher (AmmoFollowsWeaponLevel). "
                + "RU: Curve = Auto: сколько процентов своей базы оружие, броня или щит получает за каждый уровень "
                + "улучшения, одинаково во всех тирах (8: 20-й уровень в 2,52 раза сильнее 1-го). Броня и блок — целые "
                + "числа, не меньше 1 за уровень. Стрелы и болты растут вместе с луком или арбалетом "
                + "(AmmoFollowsWeaponLevel).",
                synced: true, order: 2, acceptableValues: new AcceptableValueRange<float>(0.5f, 100f));
            // The range 3 to 200 is also clamped in ChainLevel. Auto passes it to WeaponAt and
            // WholeAt as the level of the earlier tier's reference.
            _chainLevel = ConfigCategories.BindConfig(config, Section, "ChainLevel", 20,
                "EN: Curve Auto: the level at which a reference item of one tier is as strong as the reference of the "
                + "next tier at level 2 (20: the Black Forest's level 18-20 = the Swamp's level 1-3). Higher = the "
                + "tiers lie further apart and a player who comes into a new biome underleveled is punished harder. "
                + "RU: Curve = Auto: на каком уровне эталонная вещь тира равна эталону следующего тира на 2-м уровне "
                + "(20: Чёрный лес на 18-20 = Болото на 1-3). Больше — тиры дальше друг от друга, и игрок, пришедший в "
                + "новый биом недокачанным, наказан сильнее.",
                synced: true, order: 3, acceptableValues: new AcceptableValueRange<int>(3, 200));
            // References splits this list. In Auto, a name that is not in the ObjectDB gives 0
            // damage, and that tier copies the percent of the tier before it.
            _weaponRef = ConfigCategories.BindConfig(config, Section, "WeaponReferenceByTier",
                "SpearFlint, SwordBronze, SwordIron, SwordSilver, SwordBlackmetal, SwordMistwalker, SwordNiedhogg, SwordGold",
                "EN: Curve Auto: the reference weapon of each tier, comma-separated from tier 0 (Meadows) to tier 7 "
                + "(Deep North), by prefab name; its damage against the living (spirit left out) makes the chain. "
                + "Every other weapon of a tier takes the tier's percent, so the game's own proportions inside a tier "
                + "stay. RU: Curve = Auto: эталонное оружие каждого тира через запятую, с тира 0 (Луга) до тира 7 "
                + "(Глубокий Север), по имени префаба; по его урону по живым (без духовного) строится цепочка. Всё "
                + "остальное оружие тира получает процент тира, так что пропорции игры внутри тира сохраняются.",
                synced: true, order: 4);
            _armorRef = ConfigCategories.BindConfig(config, Section, "ArmorReferenceByTier",
                "ArmorLeatherChest, ArmorBronzeChest, ArmorIronChest, ArmorWolfChest, ArmorPaddedCuirass, ArmorCarapaceChest, ArmorFlametalChest, ArmorDeepNorthHeavyChest",
                "EN: Curve Auto: the reference armor piece of each tier (helmets, chests and legs of a tier take its "
                + "percent), comma-separated from tier 0 to tier 7, by prefab name. RU: Curve = Auto: эталонная вещь "
                + "брони каждого тира (шлемы, нагрудники и поножи тира получают её процент), через запятую с тира 0 "
                + "до тира 7, по имени префаба.",
                synced: true, order: 5);
            _shieldRef = ConfigCategories.BindConfig(config, Section, "ShieldReferenceByTier",
                "ShieldWood, ShieldBronzeBuckler, ShieldBanded, ShieldSilver, ShieldBlackmetal, ShieldCarapace, ShieldFlametal, ShieldGold",
                "EN: Curve Auto: the reference shield of each tier (its block power makes the chain), comma-separated "
                + "from tier 0 to tier 7, by prefab name. RU: Curve = Auto: эталонный щит каждого тира (по его силе "
                + "блока строится цепочка), через запятую с тира 0 до тира 7, по имени префаба.",
                synced: true, order: 6);
            // Read through BasePercents, so under the Auto curve this list gives way to the
            // curve's weapon percents once the ObjectDB has items.
            _weaponBase = ConfigCategories.BindConfig(config, Section, "WeaponBasePercentByTier",
                "100, 100, 100, 100, 100, 100, 100, 100",
                "EN: Curve Manual (Auto makes its own). Base damage of weapons (also bows, staffs and crossbows), "
                + "percent of the game's, by the tier of the idol in their recipe, " + TierHelpEn + " (100 too). Only combat damage: "
                + "chopping and mining stay. Arrows and bolts follow it by AmmoTierByItem; class spells and the archer's skeletons too. RU: Curve "
                + "= Manual (в Auto считается сам). Базовый урон оружия (и луков, посохов, арбалетов) в процентах от "
                + "игрового, по тиру идола в его рецепте, " + TierHelpRu + " (и 100 тоже). Только боевой урон: рубка и добыча не "
                + "меняются. Стрелы и болты следуют ему по AmmoTierByItem, заклинания классов и скелеты лучника тоже.",
                synced: true, order: 7);
            _armorBase = ConfigCategories.BindConfig(config, Section, "ArmorBasePercentByTier",
                "100, 100, 100, 100, 100, 100, 100, 100",
                "EN: Curve Manual (Auto makes its own). Base armor of helmets, chests and legs, percent of the game's, "
                + "by tier, " + TierHelpEn + " (100 too). Capes keep theirs. "
                + "The tank's Bulwark armor follows the amulet's tier. RU: Curve = Manual (в Auto считается сам). "
                + "Базовая броня шлемов, нагрудников и поножей в процентах от игровой, по тиру, " + TierHelpRu + " (и 100 тоже). "
                + "Плащи не меняются. Броня «Оплота» танка следует тиру амулета.",
                synced: true, order: 8);
            _shieldBase = ConfigCategories.BindConfig(config, Section, "ShieldBasePercentByTier",
                "100, 100, 100, 100, 100, 100, 100, 100",
                "EN: Curve Manual (Auto makes its own). Block power of shields, percent of the game's, by the tier of "
                + "the idol in their recipe, " + TierHelpEn + " (100 too). RU: Curve = Manual (в Auto считается сам). Сила "
                + "блока щитов в процентах от игровой, по тиру идола в рецепте, " + TierHelpRu + " (и 100 тоже).",
                synced: true, order: 9);
            _weaponMode = ConfigCategories.BindConfig(config, Section, "WeaponUpgradeMode", UpgradeMode.Fixed,
                "EN: Curve Manual (Auto: Percent with LevelPercent). How weapons grow per upgrade level: Fixed = "
                + "WeaponPerLevelByTier damage per level "
                + "(spread over the weapon's own damage types), Percent = WeaponPercentPerLevelByTier percent of "
                + "each base damage type per level. Tool damage (chop, pickaxe) keeps its own. The server value "
                + "wins. RU: Curve = Manual (в Auto — Percent с LevelPercent). Как растёт оружие за уровень "
                + "улучшения: Fixed — WeaponPerLevelByTier урона за уровень (делится между типами урона "
                + "оружия), Percent — WeaponPercentPerLevelByTier процентов от каждого базового типа урона за "
                + "уровень. Урон по дереву и камню растёт по-своему. Решает сервер.",
                synced: true, order: 10);
            // Percent mode: Grown multiplies each base combat type of the scaled weapon by this
            // percent over 100.
            _weaponPercent = ConfigCategories.BindConfig(config, Section, "WeaponPercentPerLevelByTier",
                "0, 0, 0, 0, 0, 0, 0, 0",
                "EN: Curve Manual, WeaponUpgradeMode Percent: percent of each base damage type a weapon gains per "
                + "upgrade level, by tier, " + TierHelpEn + ". 10 = a sword of 55 slash gets +5.5 a level. RU: "
                + "Curve = Manual, WeaponUpgradeMode = Percent: сколько процентов от каждого базового типа урона "
                + "оружие получает за уровень улучшения, по тиру, " + TierHelpRu + ". 10 — меч с 55 режущего "
                + "получает +5,5 за уровень.",
                synced: true, order: 11);
            // Fixed mode: Grown spreads these points over the weapon's combat types in proportion
            // to its base. For example, 6 on a weapon of 30 slash and 10 fire gives +4.5 slash and
            // +1.5 fire a level, before the melee bonus.
            _weaponFixed = ConfigCategories.BindConfig(config, Section, "WeaponPerLevelByTier",
                "0, 0, 0, 0, 0, 0, 0, 0",
                "EN: Curve Manual, WeaponUpgradeMode Fixed: damage a weapon gains per upgrade level, by the tier "
                + "of the idol in its recipe, " + TierHelpEn + " (vanilla swords and axes get about +6). RU: "
                + "Curve = Manual, WeaponUpgradeMode = Fixed: сколько урона оружие получает за уровень улучшения, "
                + "по тиру идола в его рецепте, " + TierHelpRu + " (ванильные мечи и топоры получают около +6).",
                synced: true, order: 12);
            _armorMode = ConfigCategories.BindConfig(config, Section, "ArmorUpgradeMode", UpgradeMode.Fixed,
                "EN: Curve Manual (Auto: Percent with LevelPercent). How helmets, chests and legs grow per upgrade "
                + "level: Fixed = ArmorPerLevelByTier armor per level, Percent = ArmorPercentPerLevelByTier percent "
                + "of the piece's own base armor per level. The server value wins. RU: Curve = Manual (в Auto — "
                + "Percent с LevelPercent). Как растут шлемы, нагрудники и поножи за уровень улучшения: Fixed — "
                + "ArmorPerLevelByTier брони за уровень, Percent — ArmorPercentPerLevelByTier процентов от "
                + "собственной базовой брони вещи за уровень. Решает сервер.",
                synced: true, order: 13);
            // Percent mode: Apply stores Whole(armor × percent / 100) per level, so 25 on a
            // 20-armor chest gives 5. On a 2-armor piece, 0.5 rounds to 0 and Whole lifts it to 1.
            _armorPercent = ConfigCategories.BindConfig(config, Section, "ArmorPercentPerLevelByTier",
                "25, 25, 25, 25, 25, 25, 25, 25",
                "EN: Curve Manual, ArmorUpgradeMode Percent: percent of the piece's own base armor gained per "
                + "upgrade level, by tier, " + TierHelpEn + ". 25 = a chest of 20 armor gets "
                + "+5 a level (whole numbers, at least 1). RU: Curve = Manual, ArmorUpgradeMode = Percent: "
                + "сколько процентов собственной базовой брони вещь получает за уровень улучшения, по тиру, "
                + TierHelpRu + ". 25 — нагрудник с 20 брони получает +5 за уровень (целые, не меньше 1).",
                synced: true, order: 14);
            // Fixed mode: the number is stored as the piece's m_armorPerLevel as written, and a 0
            // entry keeps the game's per-level value recorded in Original.
            _perLevel = ConfigCategories.BindConfig(config, Section, "ArmorPerLevelByTier", "2, 3, 4, 5, 6, 7, 8, 9",
                "EN: Curve Manual, ArmorUpgradeMode Fixed: armor helmets, chests and legs gain per "
                + "upgrade level, by the tier of the idol in their recipe, " + TierHelpEn + ". Vanilla is 2 for "
                + "every tier. Capes and shields are not changed. RU: Curve = Manual, ArmorUpgradeMode = Fixed: "
                + "сколько брони шлемы, нагрудники и поножи получают за уровень улучшения, по тиру идола в их "
                + "рецепте, " + TierHelpRu + ". В ванили 2 для всех. Плащи и щиты не меняются.",
                synced: true, order: 15);
            // Under Auto, Apply replaces this list with LevelPercent in every tier. Either way,
            // the percent is taken of the block power after base scaling.
            _shieldPercent = ConfigCategories.BindConfig(config, Section, "ShieldPercentPerLevelByTier",
                "0, 0, 0, 0, 0, 0, 0, 0",
                "EN: Curve Manual (Auto: LevelPercent). Percent of a shield's own block power (after "
                + "ShieldBasePercentByTier) gained per upgrade level, by tier, " + TierHelpEn + ". RU: Curve = Manual (в Auto — LevelPercent). "
                + "Сколько процентов собственной силы блока (после ShieldBasePercentByTier) щит получает за уровень "
                + "улучшения, по тиру, " + TierHelpRu + ".",
                synced: true, order: 16);
            // ItemFactor returns this factor in place of the whole tier factor,
            // WorldGrowth.GearFactor included. For weapons, the melee factor still multiplies it.
            _weaponByItem = ConfigCategories.BindConfig(config, Section, "WeaponBasePercentByItem", string.Empty,
                "EN: Only with [Difficulty] GearDamage = Mod, both curves. Prefab:percent pairs, comma separated: base "
                + "damage of these weapons in percent of the game's, in place of their tier's percent (for a weapon "
                + "whose game damage stands apart from its tier). Growth per level stays by tier. Empty = none. RU: "
                + "Только при [Difficulty] GearDamage = Mod, при обеих кривых. Пары префаб:процент через запятую: базовый "
                + "урон этого оружия в процентах от игрового вместо процента его тира (для оружия, чей урон в игре "
                + "выбивается из тира). Рост за уровень остаётся по тиру. Пусто — нет.",
                synced: true, order: 17);
            _shieldByItem = ConfigCategories.BindConfig(config, Section, "ShieldBasePercentByItem", string.Empty,
                "EN: Only with [Difficulty] GearDamage = Mod, both curves. Prefab:percent pairs, comma separated: block power of "
                + "these shields in percent of the game's, in place of their tier's percent (the same idea as "
                + "WeaponBasePercentByItem). Empty = none. RU: Только при [Difficulty] GearDamage = Mod, при обеих кривых. "
                + "Пары префаб:процент через запятую: сила блока этих щитов в процентах от игровой вместо процента их тира "
                + "(так же, как WeaponBasePercentByItem). Пусто — нет.",
                synced: true, order: 18);
            // Parsed by AmmoTier, which drops unparsable tiers and tiers outside 0 to 7. Ammo that
            // is not listed falls back to HeavyCrossbow.AmmoTier.
            _ammoTiers = ConfigCategories.BindConfig(config, Section, "AmmoTierByItem",
                "ArrowWood:0, ArrowFlint:0, QUAVETO_BoltWood:0, ArrowFire:1, ArrowBronze:1, QUAVETO_BoltFineWood:1, QUAVETO_BoltBronze:1, "
                + "ArrowIron:2, ArrowPoison:2, BoltBone:2, BoltIron:2, QUAVETO_BoltElderBark:2, ArrowObsidian:3, ArrowSilver:3, ArrowFrost:3, "
                + "QUAVETO_BoltSilver:3, QUAVETO_BoltObsidian:3, ArrowNeedle:4, BoltBlackmetal:4, QUAVETO_BoltNeedle:4, ArrowCarapace:5, BoltCarapace:5, "
                + "ArrowCharred:6, BoltCharred:6, QUAVETO_BoltValkyrie:6, ArrowBloodGold:7, BoltBloodGold:7",
                "EN: Only with [Difficulty] GearDamage = Mod. Prefab:tier pairs, comma separated: the tier whose weapon "
                + "percent an arrow or bolt takes. Ammo left out keeps its damage. RU: Только при [Difficulty] GearDamage = "
                + "Mod. Пары префаб:тир через запятую: по проценту оружия какого тира стрела или болт меняет урон. Не "
                + "указанные снаряды сохраняют свой урон.",
                synced: true, order: 19);
            // No change handler is attached; the burst prefix reads the current value on every
            // burst.
            _ammoFollows = ConfigCategories.BindConfig(config, Section, "AmmoFollowsWeaponLevel", true,
                "EN: Both gear schemes. When true, an arrow or bolt hits harder with the level of the bow or crossbow that "
                + "shoots it: its damage is multiplied by the same growth the weapon has over its own level 1 (a "
                + "crossbow at twice its first damage doubles the bolt too). Ammo cannot be refined, so without this the "
                + "arrow's half of a shot never grows and an underleveled bow is barely punished. RU: Для обеих схем "
                + "снаряжения. Если true, стрела или болт бьёт сильнее с уровнем лука или арбалета, из которого выпущены: урон снаряда "
                + "умножается на тот же рост, что у оружия от его 1-го уровня (арбалет вдвое сильнее своего 1-го уровня удваивает "
                + "и болт). Снаряды не улучшаются, и без этого половина урона выстрела не росла бы, а недокачанный лук почти не "
                + "наказывался бы.",
                synced: true, order: 20);
            _ammoCapped = ConfigCategories.BindConfig(config, Section, "AmmoCappedByLauncher", true,
                "EN: Only with [Difficulty] GearDamage = Mod. When true, an arrow or bolt of a higher tier than the bow or "
                + "crossbow that shoots it counts at the launcher's percent: an iron bow with Plains arrows hits as with iron ones. False = "
                + "the ammo keeps its own tier's percent. RU: Только при [Difficulty] GearDamage = Mod. Если true, "
                + "стрела или болт тира выше лука или арбалета считается по проценту оружия: железный лук со стрелами "
                + "Равнин бьёт как с железными. False — снаряд по проценту своего тира.",
                synced: true, order: 21);
            // The range is 0 to 20. For tiers above 0, Apply uses this as a floor on the game's
            // cape growth, and 0 turns the floor off.
            _capePerLevel = ConfigCategories.BindConfig(config, Section, "CapeArmorPerLevel", 2f,
                "EN: Armor capes gain per upgrade level, at least (the game gives most capes 1), every cape past the "
                + "Meadows (the deer hide cape keeps the game's). Both gear schemes. 0 = as the game has it. RU: Сколько "
                + "брони плащи получают за уровень улучшения, не меньше (в игре у большинства плащей 1); все плащи, кроме плащей Лугов "
                + "(плащ из оленьей шкуры остаётся как в игре). Для обеих схем снаряжения. 0 — как в игре.", synced: true, order: 22,
                acceptableValues: new AcceptableValueRange<float>(0f, 20f));
            // MeleeFactor turns 25 into 1.25. Apply multiplies the scaled base by it, and the
            // growth too, except in Percent mode, where growth already derives from the boosted
            // base.
            _meleeBonus = ConfigCategories.BindConfig(config, Section, "MeleeDamageBonusPercent", 25f,
                "EN: Percent more damage of the players' melee weapons (swords, knives, clubs, atgeirs, spears, axes, "
                + "fists), their base and their growth per level, in both gear schemes. Abilities that strike with the weapon grow with it. Creatures' own weapons are not touched. 0 = as the scheme has it. RU: На сколько процентов больше урон оружия ближнего боя игроков "
                + "(мечи, ножи, дубины, атгейры, копья, топоры, кастеты): и база, и рост за уровень, в обеих схемах снаряжения. Способности, бьющие оружием, растут вместе с "
                + "ним. Оружие мобов не меняется. 0 — как в схеме.", synced: true, order: 23, acceptableValues: new AcceptableValueRange<float>(0f, 500f));
            // These five entries change what Apply writes but not the cached Auto curve, so they
            // call Apply directly. The by-item and ammo maps are nulled first so that Apply
            // rebuilds them from the new text.
            _capePerLevel.SettingChanged += (_, __) => Apply();
            _meleeBonus.SettingChanged += (_, __) => Apply();
            _weaponByItem.SettingChanged += (_, __) => { _weaponByItemMap = null; Apply(); };
            _shieldByItem.SettingChanged += (_, __) => { _shieldByItemMap = null; Apply(); };
            _ammoTiers.SettingChanged += (_, __) => { _ammoTierMap = null; Apply(); };
            Shared.Retune(_armorMode, UpgradeMode.Fixed);
            Shared.Retune(_weaponMode, UpgradeMode.Fixed);
            Shared.Retune(_armorPercent, "25, 25, 25, 25, 25, 25, 25, 25");
            Shared.Retune(_weaponPercent, "0, 0, 0, 0, 0, 0, 0, 0");
            // Every input to the tier percents or the per-level lists goes through CurveChanged,
            // which drops the cached curve and the launcher cache before Apply.
            _curve.SettingChanged += (_, __) => CurveChanged();
            _levelPercent.SettingChanged += (_, __) => CurveChanged();
            _chainLevel.SettingChanged += (_, __) => CurveChanged();
            _weaponRef.SettingChanged += (_, __) => CurveChanged();
            _armorRef.SettingChanged += (_, __) => CurveChanged();
            _shieldRef.SettingChanged += (_, __) => CurveChanged();
            _weaponBase.SettingChanged += (_, __) => CurveChanged();
            _armorBase.SettingChanged += (_, __) => CurveChanged();
            _shieldBase.SettingChanged += (_, __) => CurveChanged();
            _shieldPercent.SettingChanged += (_, __) => CurveChanged();
            _armorMode.SettingChanged += (_, __) => CurveChanged();
            _perLevel.SettingChanged += (_, __) => CurveChanged();
            _armorPercent.SettingChanged += (_, __) => CurveChanged();
            _weaponMode.SettingChanged += (_, __) => CurveChanged();
            _weaponFixed.SettingChanged += (_, __) => CurveChanged();
            _weaponPercent.SettingChanged += (_, __) => CurveChanged();
            _ammoCapped.SettingChanged += (_, __) => LauncherFactors.Clear();
        }

        /// <summary>The curve moved: the numbers, the references or a base list. Recipes re-read at once.</summary>
        private static void CurveChanged()
        {
            // Null makes Auto rebuild from the current references and numbers on its next call.
            _auto = null;
            // Cleared here as well as in Apply because Apply can return early, with no recipes or
            // inside a batch frame. Without this, AmmoCap could keep reading factors made from the
            // old percents.
            LauncherFactors.Clear();
            Apply();
        }

        /// <summary>
        /// Parses a comma list into exactly Tiers values. Missing, unparsable or negative entries
        /// become 0, and entries past the eighth are ignored: "120, x, -5" gives 120, 0, 0, 0, 0,
        /// 0, 0, 0. The invariant culture makes "1.5" read as 1.5 whatever the system locale.
        /// </summary>
        private static float[] Values(ConfigEntry<string> entry)
        {
            float[] result = new float[Tiers];
            string[] parts = (entry?.Value ?? string.Empty).Split(',');
            for (int i = 0; i < Tiers; i++)
            {
                result[i] = i < parts.Length
                            && float.TryParse(parts[i].Trim(), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out float value)
                    ? Math.Max(0f, value)
                    : 0f;
            }

            return result;
        }

        /// <summary>Helmets, chests and legs only. Capes are not vanilla's armor kind; shields block.</summary>
        private static bool IsArmor(ItemDrop.ItemData.SharedData shared)
        {
            // A helmet, chest or leg piece with 0 armor fails this test, and it also fails the
            // weapon test in Apply, so it is not scaled at all.
            return shared.m_armor > 0f && (shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet
                                           || shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
                                           || shared.m_itemType == ItemDrop.ItemData.ItemType.Chest);
        }

        /// <summary>One- and two-handed weapons and bows that deal combat damage.</summary>
        private static bool IsWeapon(Recipe recipe, ItemDrop.ItemData.SharedData shared)
        {
            // Beyond the type, the eight combat types must sum above 0, so an item with only chop
            // or pickaxe damage is left out.
            if (shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
                && shared.m_itemType != ItemDrop.ItemData.ItemType.Bow
                && shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                return false;
            }

            return Combat(shared.m_damages) > 0f;
        }

        /// <summary>
        /// Sum of the eight combat types, spirit included, with chop and pickaxe left out.
        /// LivingBase differs only in leaving spirit out as well.
        /// </summary>
        private static float Combat(HitData.DamageTypes d)
        {
            return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison
                   + d.m_spirit;
        }

        /// <summary>
        /// Damage per level from base0's combat damage types: by percent of each type, or spread so that the whole
        /// makes the given number of damage points a level. Tool damage keeps the original's.
        /// </summary>
        private static HitData.DamageTypes Grown(HitData.DamageTypes base0, HitData.DamageTypes original,
            UpgradeMode mode, float value)
        {
            // Percent mode uses factor = value / 100, so 10 on 55 slash gives 5.5. Fixed mode
            // divides the points by base0's combat total, so the types share them in proportion
            // and add up to the given number.
            float living = Combat(base0);
            float factor = mode == UpgradeMode.Percent ? value / 100f : value / living;
            // Starting from the original keeps its chop, pickaxe and other non-combat fields, so
            // tool growth stays the game's.
            HitData.DamageTypes result = original;
            result.m_blunt = base0.m_blunt * factor;
            result.m_slash = base0.m_slash * factor;
            result.m_pierce = base0.m_pierce * factor;
            result.m_fire = base0.m_fire * factor;
            result.m_frost = base0.m_frost * factor;
            result.m_lightning = base0.m_lightning * factor;
            result.m_poison = base0.m_poison * factor;
            result.m_spirit = base0.m_spirit * factor;
            return result;
        }

        /// <summary>
        /// Turns a tier's base percent into a multiplier: 150 with a GearFactor of 1 gives 1.5. It
        /// reads through BasePercents, so the Auto curve's arrays take part here.
        /// </summary>
        private static float Factor(ConfigEntry<string> entry, int tier)
        {
            // A tier out of range, or the Vanilla scheme, gives 1. A percent of 0 or below
            // keeps the game's value; WorldGrowth's gear growth goes on top of either.
            if (tier < 0 || tier >= Tiers || GearScheme.Vanilla)
            {
                return 1f;
            }

            float percent = BasePercents(entry)[tier];
            return (percent <= 0f ? 1f : percent / 100f) * WorldGrowth.GearFactor;
        }

        /// <summary>
        /// An array holding one value in every tier, used where Auto grows every tier by
        /// LevelPercent.
        /// </summary>
        private static float[] Same(float value)
        {
            float[] result = new float[Tiers];
            for (int i = 0; i < Tiers; i++)
            {
                result[i] = value;
            }

            return result;
        }

        /// <summary>The growth percent in effect now: by the curve, and by the growth mode.</summary>
        internal static float[] CurrentLevelPercents(int kind)
        {
            // The Vanilla scheme reports zeros in every tier, matching the zero per-level arrays
            // Apply uses in that scheme.
            if (GearScheme.Vanilla)
            {
                return new float[Tiers];
            }

            if (AutoCurveOn)
            {
                return Same(LevelPercent);
            }
            // Kind 0 is weapons, 1 is armor and any other value is shields. In Fixed mode the
            // weapon and armor rows are zeros, because those lists hold points, not percents;
            // shields have no mode and report their list.
            if (kind == 0)
            {
                return (_weaponMode?.Value ?? UpgradeMode.Fixed) == UpgradeMode.Percent ? Values(_weaponPercent)
                    : new float[Tiers];
            }

            return kind == 1 ? (_armorMode?.Value ?? UpgradeMode.Fixed) == UpgradeMode.Percent
                        ? Values(_armorPercent)
                        : new float[Tiers]
                : Values(_shieldPercent);
        }

        /// <summary>Whether the tier percents come from the Auto curve.</summary>
        internal static bool AutoCurveOn => (_curve?.Value ?? GearCurve.Manual) == GearCurve.Auto;

        /// <summary>Percent of an item's own base gained each level under the Auto curve, the same in every tier.</summary>
        internal static float LevelPercent => Mathf.Clamp(_levelPercent?.Value ?? 8f, 0.5f, 100f);

        /// <summary>The level of one tier's reference that equals level 2 of the next tier's reference.</summary>
        internal static int ChainLevel => Mathf.Clamp(_chainLevel?.Value ?? 20, 3, 200);

        /// <summary>
        /// Only the three base lists are swapped for the curve. Any other entry, or Auto while the
        /// ObjectDB is empty (Auto returns null), is parsed as written, so early calls get the
        /// Manual lists.
        /// </summary>
        private static float[] BasePercents(ConfigEntry<string> entry)
        {
            if (AutoCurveOn && (entry == _weaponBase || entry == _armorBase || entry == _shieldBase))
            {
                AutoCurve curve = Auto();
                if (curve != null)
                {
                    return entry == _weaponBase ? curve.Weapon : entry == _armorBase ? curve.Armor : curve.Shield;
                }
            }

            return Values(entry);
        }

        /// <summary>The base percents in effect now (kind: 0 weapon, 1 armor, 2 shield): by the curve, else the lists.</summary>
        internal static float[] CurrentPercents(int kind)
        {
            // Reports 100 where a list holds 0, because Factor treats 0 as the game's value.
            // WorldGrowth.GearFactor and the melee bonus are not part of these numbers.
            float[] lists = BasePercents(kind == 1 ? _armorBase : kind == 0 ? _weaponBase : _shieldBase);
            float[] result = new float[Tiers];
            for (int i = 0; i < Tiers; i++)
            {
                result[i] = lists[i] > 0f ? lists[i] : 100f;
            }

            return result;
        }

        /// <summary>The three reference-item lists, in the tiers' order (kind: 0 weapon, 1 armor, 2 shield), 8 entries.</summary>
        internal static string[] References(int kind)
        {
            // Missing entries become empty strings. SharedOf turns those into null, and
            // LivingBase, UnscaledArmor and UnscaledBlock then give 0.
            ConfigEntry<string> entry = kind == 1 ? _armorRef : kind == 0 ? _weaponRef : _shieldRef;
            string[] result = new string[Tiers];
            string[] parts = (entry?.Value ?? string.Empty).Split(',');
            for (int i = 0; i < Tiers; i++)
            {
                result[i] = i < parts.Length ? parts[i].Trim() : string.Empty;
            }

            return result;
        }

        /// <summary>An item's shared data by prefab name from the live ObjectDB; null when it is not there.</summary>
        internal static ItemDrop.ItemData.SharedData SharedOf(string prefab)
        {
            GameObject gameObject = string.IsNullOrEmpty(prefab) || ObjectDB.instance == null ? null
                : ObjectDB.instance.GetItemPrefab(prefab);
            return gameObject != null ? gameObject.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        }

        /// <summary>An item's unscaled damage of the seven combat types, spirit left out.</summary>
        internal static float LivingBase(ItemDrop.ItemData.SharedData shared)
        {
            // Reads the unscaled damage so that the Auto chain is built from the recorded base
            // even after Apply has written scaled values.
            HitData.DamageTypes d = Unscaled(shared);
            return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison;
        }

        /// <summary>A shield's block power before scaling, or its current value when it was not written here.</summary>
        internal static float UnscaledBlock(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null)
            {
                return 0f;
            }

            // The recorded base is used only while the live value still equals what ScaleBlock
            // last wrote. If other code has changed it, the live value counts as unscaled.
            return Bases.TryGetValue(shared, out Base b) && Mathf.Approximately(shared.m_blockPower, b.WrittenBlock)
                ? b.Block
                : shared.m_blockPower;
        }

        /// <summary>A weapon's damage at a level: its base times the factor, grown by percent of it for each level past 1.</summary>
        internal static float WeaponAt(float gameBase, float factor, float percent, int level)
        {
            // Linear growth from level 1, and a level below 1 counts as 1. Base 20, factor 1.2,
            // percent 8 and level 20 give 20 × 1.2 × (1 + 0.08 × 19) = 24 × 2.52 = 60.48.
            return gameBase * factor * (1f + percent / 100f * Mathf.Max(0, level - 1));
        }

        /// <summary>An armor piece's armor at a level: the rounded base plus a whole per-level bonus for each level past 1.</summary>
        internal static float WholeAt(float gameBase, float factor, float percent, int level)
        {
            // Unlike WeaponAt, the bonus comes from the rounded base and is itself a whole number
            // of at least 1, as Apply writes it. Base 20, factor 1.1, percent 8 and level 20 give
            // 22 + 19 × Whole(1.76) = 22 + 19 × 2 = 60.
            float scaled = Mathf.Round(gameBase * factor);
            return scaled + Mathf.Max(0, level - 1) * Whole(scaled * percent / 100f);
        }

        /// <summary>The Auto curve's base percents, chained from each tier's reference items in the live ObjectDB. Null while the ObjectDB is empty.</summary>
        private static AutoCurve Auto()
        {
            if (_auto != null)
            {
                return _auto;
            }
            // Returns null without caching while the ObjectDB has no items, so a later call builds
            // the curve once items are there; callers meanwhile use the Manual lists.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
            {
                return null;
            }

            float p = LevelPercent;
            int chain = ChainLevel;
            AutoCurve made = new AutoCurve { Weapon = new float[Tiers], Armor = new float[Tiers], Shield = new float[Tiers] };
            string[] refWeapon = References(0);
            string[] refArmor = References(1);
            string[] refShield = References(2);
            // Tier 0 is the anchor at 100 percent, so the Meadows references keep the game's
            // values.
            made.Weapon[0] = made.Armor[0] = made.Shield[0] = 100f;
            // Each tier builds on the previous tier's result, so changing an early reference
            // shifts every later tier.
            for (int tier = 1; tier < Tiers; tier++)
            {
                // The next tier's reference at level 2 equals this tier's reference at ChainLevel.
                float beforeDamage = LivingBase(SharedOf(refWeapon[tier - 1]));
                float nowDamage = LivingBase(SharedOf(refWeapon[tier]));
                // Solves now × x × (1 + p/100) = before at the chain level. With p 8, chain 20, a
                // previous reference of 20 at 100 percent and this reference at 30: 20 × 2.52 =
                // 50.4, divided by 30 × 1.08 = 32.4, gives 1.5556, so about 155.6 percent. A
                // missing damage on either side copies the previous percent.
                made.Weapon[tier] = beforeDamage > 0f && nowDamage > 0f
                    ? WeaponAt(beforeDamage, made.Weapon[tier - 1] / 100f, p, chain) / (nowDamage * (1f + p / 100f))
                      * 100f : made.Weapon[tier - 1];
                // Armor and block use WholeChain because those values are whole numbers and grow
                // by a rounded step.
                made.Armor[tier] = WholeChain(UnscaledArmor(SharedOf(refArmor[tier - 1])), made.Armor[tier - 1], UnscaledArmor(SharedOf(refArmor[tier])), p, chain);
                made.Shield[tier] = WholeChain(UnscaledBlock(SharedOf(refShield[tier - 1])), made.Shield[tier - 1], UnscaledBlock(SharedOf(refShield[tier])), p, chain);
            }

            _auto = made;
            // Logged once per rebuild, with the percents rounded to whole numbers by Join.
            Shared.Log.LogInfo("QUAVETO: gear curve Auto (" + p.ToString("0.##", CultureInfo.InvariantCulture)
                + "% a level, level " + chain + " = level 2 of the next tier): weapons " + Join(made.Weapon)
                + "; armor " + Join(made.Armor) + "; shields " + Join(made.Shield) + ".");
            return made;
        }

        /// <summary>One chain step for whole values: the smallest base whose level 2 reaches the tier before at the chain level, as a percent of the next reference.</summary>
        private static float WholeChain(float beforeBase, float beforePercent, float nowBase, float p, int chain)
        {
            // A missing or zero reference on either side copies the previous tier's percent, as
            // the weapon chain does.
            if (beforeBase <= 0f || nowBase <= 0f)
            {
                return beforePercent;
            }

            // What the earlier tier's reference reaches at the chain level under its own percent,
            // with the same rounding Apply uses.
            float target = WholeAt(beforeBase, beforePercent / 100f, p, chain);
            // Starts a little below the exact answer (target over the level-2 growth, floored,
            // minus 3, at least 1), because Whole's rounding can let a slightly smaller base reach
            // the target; the loop then climbs by 1.
            float value = Mathf.Max(1f, Mathf.Floor(target / (1f + p / 100f)) - 3f);
            // Stops at the first whole base whose level 2 reaches the target; the 1000000 bound
            // ends the loop on huge targets. For p 8, chain 20 and a previous base of 20 at 100
            // percent: target 58, start 50, then 50+4, 51+4 and so on until 54+4 = 58, giving 54.
            // A next reference of 40 then gives 135 percent.
            while (value + Whole(value * p / 100f) < target && value < 1000000f)
            {
                value += 1f;
            }

            // Expressed as a percent of the next reference, so ScaleArmor's Round(40 × 1.35) gives
            // back the whole value 54.
            return value / nowBase * 100f;
        }

        private static string Join(float[] values)
        {
            string[] parts = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                parts[i] = values[i].ToString("0", CultureInfo.InvariantCulture);
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Also used for ammo tiers and launcher factors, so arrows follow the weapon percent of
        /// the tier that AmmoTier gives them.
        /// </summary>
        internal static float WeaponBaseFactor(int tier)
        {
            return Factor(_weaponBase, tier);
        }

        internal static float ArmorBaseFactor(int tier)
        {
            return Factor(_armorBase, tier);
        }

        /// <summary>A weapon's damage over its own level 1, by its combat damage.</summary>
        internal static float Growth(ItemDrop.ItemData weapon)
        {
            // No item, or an item at level 1, gives 1.
            if (weapon?.m_shared == null || weapon.m_quality <= 1)
            {
                return 1f;
            }

            // The level-1 reference is the shared base times BiomeGate.Factor for this item, set
            // against GetDamage at the item's current level. For example, a base of 40 with factor
            // 1 and GetDamage totalling 70 gives 1.75.
            float baseLiving = Combat(weapon.m_shared.m_damages) * BiomeGate.Factor(weapon);
            if (baseLiving <= 0.01f)
            {
                return 1f;
            }

            // Floored at 1, so this part never weakens ammo; the lowering comes from AmmoCap.
            return Mathf.Max(1f, Combat(weapon.GetDamage()) / baseLiving);
        }

        /// <summary>
        /// An arrow or bolt of a higher tier than its launcher is counted at the launcher's percent
        /// (AmmoCappedByLauncher): the factor that brings its own tier's percent down to the launcher's. 1 otherwise.
        /// </summary>
        internal static float AmmoCap(ItemDrop.ItemData ammo, ItemDrop.ItemData launcher)
        {
            // Returns 1 when the cap is off, under the Vanilla scheme, or when either item lacks
            // the data needed.
            if (_ammoCapped == null || !_ammoCapped.Value || GearScheme.Vanilla || ammo?.m_dropPrefab == null
                || launcher?.m_shared == null)
            {
                return 1f;
            }

            // The tier is looked up by the ammo's drop prefab name, and a negative result means no
            // tier, which leaves the ammo uncapped.
            int ammoTier = AmmoTier(ammo.m_dropPrefab.name);
            if (ammoTier < 0)
            {
                return 1f;
            }

            float launcherFactor = LauncherFactor(launcher.m_shared);
            float ownFactor = WeaponBaseFactor(ammoTier);
            // Only ammo whose own factor is above the launcher's is lowered, and a launcher
            // without a recipe gives 0 and no cap. A launcher at 1.2 with ammo of a tier at 1.8
            // gives 1.2 / 1.8 = 0.667, and GearFactor, being in both, cancels.
            if (launcherFactor <= 0f || ownFactor <= launcherFactor)
            {
                return 1f;
            }

            return launcherFactor / ownFactor;
        }

        /// <summary>
        /// A launcher's base factor, by its item percent or its recipe's tier; 0 when it has no recipe. Cached per shared data.
        /// </summary>
        private static float LauncherFactor(ItemDrop.ItemData.SharedData shared)
        {
            // A cached 0 is returned like any other value, so a launcher without a recipe is
            // searched for only once until the cache is cleared.
            if (LauncherFactors.TryGetValue(shared, out float cached))
            {
                return cached;
            }

            float factor = 0f;
            Recipe recipe = null;
            if (ObjectDB.instance?.m_recipes != null)
            {
                // Linear search for the first recipe that makes this shared data.
                foreach (Recipe candidate in ObjectDB.instance.m_recipes)
                {
                    if (candidate?.m_item?.m_itemData?.m_shared == shared)
                    {
                        recipe = candidate;
                        break;
                    }
                }
            }

            // No recipe, or a tier outside 0 to 7, leaves the factor at 0.
            int tier = recipe != null ? ForgeLimits.Tier(recipe) : -1;
            if (tier >= 0 && tier < Tiers)
            {
                // Builds the by-item map here too, because a burst can come before Apply has built
                // it, or after a change nulled it while Apply returned early.
                _weaponByItemMap = _weaponByItemMap ?? ItemFactors(_weaponByItem);
                // A WeaponBasePercentByItem entry for the launcher replaces its tier factor,
                // matching the base factor Apply used for its damage; no melee factor is applied
                // here.
                factor = ItemFactor(_weaponByItemMap, recipe.m_item.name, WeaponBaseFactor(tier));
            }

            LauncherFactors[shared] = factor;
            return factor;
        }

        /// <summary>
        /// How much more armor a player has than the base armor of the pieces they wear, shields left out. Vanilla
        /// scheme only; 1 otherwise.
        /// </summary>
        internal static float ArmorGrowth(Humanoid wearer, float armorNow)
        {
            if (!GearScheme.Vanilla)
            {
                return 1f;
            }

            // Sums the shared armor of every equipped item that has armor, capes included and
            // shields left out. For example, 60 armor now over pieces totalling 40 gives 1.5.
            float baseArmor = 0f;
            List<ItemDrop.ItemData> equipped = wearer?.GetInventory()?.GetEquippedItems();
            if (equipped != null)
            {
                foreach (ItemDrop.ItemData item in equipped)
                {
                    if (item?.m_shared != null && item.m_shared.m_armor > 0f
                        && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
                    {
                        baseArmor += item.m_shared.m_armor;
                    }
                }
            }

            // With no armored pieces the result is 1, which also avoids dividing by a near-zero
            // sum.
            if (baseArmor <= 0.01f)
            {
                return 1f;
            }

            return Mathf.Max(1f, armorNow / baseArmor);
        }

        /// <summary>An item's damage before scaling, or its current damage when it was not written here.</summary>
        internal static HitData.DamageTypes Unscaled(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null)
            {
                return default;
            }

            // The same written-value check as UnscaledBlock, made over all ten fields that Same
            // compares.
            return Bases.TryGetValue(shared, out Base b) && Same(shared.m_damages, b.WrittenDamage)
                ? b.Damage
                : shared.m_damages;
        }

        /// <summary>Damage types equal within float tolerance, so rounding noise is not mistaken for a new value.</summary>
        private static bool Same(HitData.DamageTypes a, HitData.DamageTypes b)
        {
            // Chop and pickaxe are compared too, even though ScaleDamage leaves them as they are,
            // so a tool-damage change made elsewhere also counts as a new base.
            return Mathf.Approximately(a.m_blunt, b.m_blunt) && Mathf.Approximately(a.m_slash, b.m_slash)
                   && Mathf.Approximately(a.m_pierce, b.m_pierce) && Mathf.Approximately(a.m_fire, b.m_fire)
                   && Mathf.Approximately(a.m_frost, b.m_frost) && Mathf.Approximately(a.m_lightning, b.m_lightning)
                   && Mathf.Approximately(a.m_poison, b.m_poison) && Mathf.Approximately(a.m_spirit, b.m_spirit)
                   && Mathf.Approximately(a.m_chop, b.m_chop) && Mathf.Approximately(a.m_pickaxe, b.m_pickaxe);
        }

        /// <summary>
        /// Armor before scaling, using the same written-value check as UnscaledBlock; 0 for null.
        /// </summary>
        internal static float UnscaledArmor(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null)
            {
                return 0f;
            }

            return Bases.TryGetValue(shared, out Base b) && Mathf.Approximately(shared.m_armor, b.WrittenArmor)
                ? b.Armor
                : shared.m_armor;
        }

        private static Base BaseOf(ItemDrop.ItemData.SharedData shared)
        {
            // On first sight the live values become both the base and the written value, so the
            // first Scale call treats them as the item's own. Only this method adds entries, and
            // nothing in the class removes them.
            if (!Bases.TryGetValue(shared, out Base b))
            {
                b = new Base { Damage = shared.m_damages, WrittenDamage = shared.m_damages, Armor = shared.m_armor,
                    WrittenArmor = shared.m_armor, Block = shared.m_blockPower, WrittenBlock = shared.m_blockPower };
                Bases[shared] = b;
            }

            return b;
        }

        /// <summary>The melee-weapon multiplier of a shared data, 1 for arrows, bolts, bows, shields and all the rest.</summary>
        internal static float MeleeFactor(ItemDrop.ItemData.SharedData shared)
        {
            // A bonus of 25 gives 1.25 for a sword, and a negative bonus counts as 0. A null item,
            // or any skill outside MeleeSkills, gives 1.
            return shared != null && MeleeSkills.Contains(shared.m_skillType)
                ? 1f + Mathf.Max(0f, _meleeBonus?.Value ?? 25f) / 100f
                : 1f;
        }

        /// <summary>
        /// Multiplies the eight combat types of d by the factor and returns it, leaving chop and
        /// pickaxe; Apply uses it to put the melee bonus on per-level growth.
        /// </summary>
        private static HitData.DamageTypes Combat(HitData.DamageTypes d, float factor)
        {
            d.m_blunt *= factor;
            d.m_slash *= factor;
            d.m_pierce *= factor;
            d.m_fire *= factor;
            d.m_frost *= factor;
            d.m_lightning *= factor;
            d.m_poison *= factor;
            d.m_spirit *= factor;
            return d;
        }

        /// <summary>The values an item had before scaling, and the values last written over them.</summary>
        private sealed class Base
        {
            /// <summary>
            /// Damage, Armor and Block are the bases the Scale methods multiply. The Written fields
            /// hold what those methods last stored, which is how a value changed by other code is
            /// spotted.
            /// </summary>
            internal HitData.DamageTypes Damage;
            internal HitData.DamageTypes WrittenDamage;
            internal float Armor;
            internal float WrittenArmor;
            internal float Block;
            internal float WrittenBlock;
        }

        /// <summary>
        /// Keyed by shared data, which every item of one kind shares, so each kind has one record
        /// however many recipes or items point to it.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Base> Bases =
            new Dictionary<ItemDrop.ItemData.SharedData, Base>();

        /// <summary>The game's own armor, block or cape growth per level, read before the first change.</summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, float> Original =
            new Dictionary<ItemDrop.ItemData.SharedData, float>();

        /// <summary>The game's own damage growth per level of weapons, read before the first change.</summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, HitData.DamageTypes> OriginalDamage =
            new Dictionary<ItemDrop.ItemData.SharedData, HitData.DamageTypes>();

        /// <summary>
        /// Written together with _burstAmmo in the burst prefix, and read only while _burstAmmo is
        /// set, so a value left over between bursts is not used.
        /// </summary>
        private static float _burstGrowth = 1f;

        /// <summary>The melee weapons' Skill types: Swords, Knives, Clubs, Spears, Polearms, Axes, Unarmed.</summary>
        private static readonly HashSet<Skills.SkillType> MeleeSkills = new HashSet<Skills.SkillType>
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Spears,
            Skills.SkillType.Polearms, Skills.SkillType.Axes, Skills.SkillType.Unarmed
        };

        /// <summary>Writes the base combat damage times the factor; a value changed elsewhere since the last write becomes the new base.</summary>
        private static void ScaleDamage(ItemDrop.ItemData.SharedData shared, float factor)
        {
            // Always multiplies the recorded base, not the live value, so repeated Apply runs do
            // not compound. A base of 40 at factor 1.5 writes 60, and a second run writes 60
            // again.
            Base b = BaseOf(shared);
            // A live value that no longer matches the last write was set by other code, and it
            // becomes the new base.
            if (!Same(shared.m_damages, b.WrittenDamage))
            {
                b.Damage = shared.m_damages;
            }

            HitData.DamageTypes result = b.Damage;
            result.m_blunt *= factor;
            result.m_slash *= factor;
            result.m_pierce *= factor;
            result.m_fire *= factor;
            result.m_frost *= factor;
            result.m_lightning *= factor;
            result.m_poison *= factor;
            result.m_spirit *= factor;
            shared.m_damages = result;
            // Recording the written value lets the comparison above tell this write apart from a
            // later outside change.
            b.WrittenDamage = result;
        }

        private static void ScaleArmor(ItemDrop.ItemData.SharedData shared, float factor)
        {
            Base b = BaseOf(shared);
            if (!Mathf.Approximately(shared.m_armor, b.WrittenArmor))
            {
                b.Armor = shared.m_armor;
            }

            // Rounded to a whole number: 13 × 1.2 = 15.6 becomes 16. The rounded value is what
            // gets recorded as written, so the comparison matches on the next run.
            shared.m_armor = Mathf.Round(b.Armor * factor);
            b.WrittenArmor = shared.m_armor;
        }

        private static void ScaleBlock(ItemDrop.ItemData.SharedData shared, float factor)
        {
            Base b = BaseOf(shared);
            if (!Mathf.Approximately(shared.m_blockPower, b.WrittenBlock))
            {
                b.Block = shared.m_blockPower;
            }

            // Block power is rounded and recorded the same way as armor, so the next run still
            // recognises its own write.
            shared.m_blockPower = Mathf.Round(b.Block * factor);
            b.WrittenBlock = shared.m_blockPower;
        }

        /// <summary>Armor and block power are whole numbers; never below 1.</summary>
        private static float Whole(float value)
        {
            // 0.4 gives 1, 2.5 gives 2 (Mathf.Round takes halves to the even number) and 3.5 gives
            // 4.
            return Mathf.Max(1f, Mathf.Round(value));
        }

        /// <summary>Pairs of prefab:percent as factors (percent / 100); malformed or non-positive entries skipped.</summary>
        private static Dictionary<string, float> ItemFactors(ConfigEntry<string> entry)
        {
            // Keys are ordinal, so prefab names must match case exactly, and a repeated prefab
            // keeps its last value. For example, "SwordIron:120, Bad, Club:0" gives SwordIron 1.2
            // and nothing else.
            Dictionary<string, float> map = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (string part in (entry?.Value ?? string.Empty).Split(','))
            {
                string[] pair = part.Split(':');
                if (pair.Length == 2 && float.TryParse(pair[1].Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float percent) && percent > 0f)
                {
                    map[pair[0].Trim()] = percent / 100f;
                }
            }
            return map;
        }

        /// <summary>An item by prefab name's percent, from the map, else its tier's.</summary>
        private static float ItemFactor(Dictionary<string, float> map, string prefab, float tierFactor)
        {
            // Under the Vanilla scheme the map is ignored and the tier factor is returned, which
            // Factor has already made 1 there.
            return prefab != null && !GearScheme.Vanilla && map.TryGetValue(prefab, out float factor) ? factor
                : tierFactor;
        }

        /// <summary>The tier of an arrow or bolt from AmmoTierByItem, else the one HeavyCrossbow gives it.</summary>
        internal static int AmmoTier(string prefab)
        {
            if (_ammoTierMap == null)
            {
                Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (string part in (_ammoTiers?.Value ?? string.Empty).Split(','))
                {
                    string[] pair = part.Split(':');
                    // Non-integer tiers and tiers outside 0 to 7 are dropped, and a repeated
                    // prefab keeps its last tier.
                    if (pair.Length == 2 && int.TryParse(pair[1].Trim(), out int tier) && tier >= 0 && tier < Tiers)
                    {
                        map[pair[0].Trim()] = tier;
                    }
                }
                _ammoTierMap = map;
            }

            // Unlisted or null names fall back to HeavyCrossbow.AmmoTier, and callers treat a
            // negative result as no tier.
            return prefab != null && _ammoTierMap.TryGetValue(prefab, out int own) ? own : HeavyCrossbow.AmmoTier(prefab);
        }
        internal static void BeginBatch()
        {
            // Apply calls made in this same frame only set _batchPending. A call in a later frame
            // runs at once, because the frame no longer matches.
            _batchFrame = Time.frameCount;
            _batchPending = false;
        }
        internal static void EndBatch()
        {
            // The pending run happens whenever Apply was deferred during the batch, even if the
            // batch ends in a later frame.
            bool pending = _batchPending;
            // Reset before Apply so that the frame check does not defer the run again.
            _batchFrame = -1;
            _batchPending = false;
            if (pending)
            {
                Apply();
            }
        }

        /// <summary>Ends a batch whatever the frame and applies at once.</summary>
        internal static void FinishBatch()
        {
            // Reset before Apply for the same reason as in EndBatch, but here Apply runs even if
            // nothing was deferred.
            _batchFrame = -1;
            _batchPending = false;
            Apply();
        }
        /// <summary>
        /// Rewrites every recipe item from its recorded bases and originals, so it can run any
        /// number of times with the same result for the same settings.
        /// </summary>
        internal static void Apply()
        {
            // With no recipes it returns before the batch check, so it does not mark a batch
            // pending, and a later EndBatch will not rerun it for this call.
            if (ObjectDB.instance?.m_recipes == null || ObjectDB.instance.m_recipes.Count == 0)
            {
                return;
            }
            if (_batchFrame == Time.frameCount)
            {
                _batchPending = true;
                return;
            }
            // Under the Vanilla scheme Auto is off and every per-level array is zeros, so the
            // game's recorded per-level values are written back below.
            bool vanilla = GearScheme.Vanilla;
            bool curveOn = !vanilla && AutoCurveOn;
            // Auto forces Percent mode for armor and weapons, with LevelPercent in every tier.
            UpgradeMode armorMode = curveOn ? UpgradeMode.Percent : (_armorMode?.Value ?? UpgradeMode.Fixed);
            float[] armorPerLevel = vanilla ? new float[Tiers]
                : curveOn ? Same(LevelPercent)
                : Values(armorMode == UpgradeMode.Percent ? _armorPercent : _perLevel);
            UpgradeMode weaponMode = curveOn ? UpgradeMode.Percent : (_weaponMode?.Value ?? UpgradeMode.Fixed);
            float[] weaponPerLevel = vanilla ? new float[Tiers]
                : curveOn ? Same(LevelPercent)
                : Values(weaponMode == UpgradeMode.Percent
                            ? _weaponPercent
                            : _weaponFixed);

            float[] shieldPerLevel = vanilla ? new float[Tiers]
                : curveOn ? Same(LevelPercent)
                : Values(_shieldPercent);
            // Cleared so that burst-time launcher factors are worked out again from the new
            // percents.
            LauncherFactors.Clear();
            // Rebuilds the by-item maps only if a change handler nulled them.
            _weaponByItemMap = _weaponByItemMap ?? ItemFactors(_weaponByItem);
            _shieldByItemMap = _shieldByItemMap ?? ItemFactors(_shieldByItem);
            int armor = 0;
            int weapons = 0;
            int shields = 0;
            int ammo = 0;
            int capes = 0;
            // Each shared data once: several recipes can make the same item.
            HashSet<ItemDrop.ItemData.SharedData> seen = new HashSet<ItemDrop.ItemData.SharedData>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                ItemDrop.ItemData.SharedData shared = recipe?.m_item?.m_itemData?.m_shared;
                // Recipes with no item are skipped, and so is shared data that an earlier recipe
                // has already handled.
                if (shared == null || !seen.Add(shared))
                {
                    continue;
                }

                // By item, in both schemes: ammo is neither a weapon nor armor.
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
                {
                    // Ammo is keyed by the recipe's item name and scaled by the weapon tier
                    // factor, with no by-item override and no melee bonus. Under the Vanilla
                    // scheme the factor is 1, which writes the recorded base back.
                    int tier = AmmoTier(recipe.m_item.name);
                    if (tier >= 0)
                    {
                        ScaleDamage(shared, WeaponBaseFactor(tier));
                        ammo++;
                    }
                }

                // Capes, in both schemes; items with a boss level cap are left out.
                else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
                {
                    // Capes with a positive BossGear.LevelCap, or without a tier, are left
                    // untouched.
                    int tier = ForgeLimits.Tier(recipe);
                    if (tier >= 0 && BossGear.LevelCap(recipe) <= 0)
                    {
                        // The game's cape growth is recorded on first sight, so every run starts
                        // from it rather than from a floor written earlier.
                        if (!Original.TryGetValue(shared, out float baseCape))
                        {
                            baseCape = shared.m_armorPerLevel;
                            Original[shared] = baseCape;
                        }
                        // Past the Meadows a cape gains at least CapeArmorPerLevel a level.
                        float cape = Mathf.Max(0f, _capePerLevel?.Value ?? 2f);
                        // A cape with 1 a level and a setting of 2 gets 2 past tier 0, a cape
                        // already at 3 keeps 3, and tier 0 or a setting of 0 restores the recorded
                        // value.
                        shared.m_armorPerLevel = tier > 0 && cape > 0f ? Mathf.Max(baseCape, cape) : baseCape;
                        capes++;
                    }
                }
                else
                {
                    // The shield test comes first, then armor, then weapon, so each item lands in
                    // one branch at most. A shield with 0 block power passes none of the tests.
                    bool shield = shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && shared.m_blockPower > 0f;
                    bool armorPiece = !shield && IsArmor(shared);
                    bool weaponPiece = !shield && !armorPiece && IsWeapon(recipe, shared);
                    if (armorPiece || weaponPiece || shield)
                    {
                        int tier = ForgeLimits.Tier(recipe);
                        // A tier outside 0 to 7 leaves the item as it is, since every per-tier
                        // array has eight slots.
                        if (tier >= 0 && tier < Tiers)
                        {
                            if (shield)
                            {
                                // Block power is scaled first, so the per-level value below is a
                                // percent of the new block power. Block 20 scaled to 30 with 10
                                // percent gives Whole(3) = 3 a level.
                                ScaleBlock(shared, ItemFactor(_shieldByItemMap, recipe.m_item.name, Factor(_shieldBase, tier)));
                                if (!Original.TryGetValue(shared, out float baseBlock))
                                {
                                    baseBlock = shared.m_blockPowerPerLevel;
                                    Original[shared] = baseBlock;
                                }
                                // A 0 percent restores the game's per-level block recorded in
                                // Original.
                                shared.m_blockPowerPerLevel = shieldPerLevel[tier] > 0f
                                    ? Whole(shared.m_blockPower * shieldPerLevel[tier] / 100f)
                                    : baseBlock;
                                shields++;
                            }
                            else if (armorPiece)
                            {
                                // Items for which BossGear.KeepsArmor is true are written at
                                // factor 1, which restores their recorded base armor.
                                ScaleArmor(shared, BossGear.KeepsArmor(shared)
                                               ? 1f : ArmorBaseFactor(tier));
                                if (!Original.TryGetValue(shared, out float baseArmor))
                                {
                                    baseArmor = shared.m_armorPerLevel;
                                    Original[shared] = baseArmor;
                                }
                                float perLevel = armorPerLevel[tier];
                                // A 0 restores the game's value, Percent takes whole points of the
                                // already scaled armor, and Fixed writes the list's number
                                // directly.
                                shared.m_armorPerLevel = perLevel <= 0f
                                    ? baseArmor
                                    : armorMode == UpgradeMode.Percent
                                        ? Whole(shared.m_armor * perLevel / 100f)
                                        : perLevel;
                                armor++;
                            }
                            else
                            {
                                // The melee bonus multiplies the by-item or tier factor, so a
                                // sword at tier factor 1.2 with a bonus of 25 is written at 1.5
                                // times its base.
                                float melee = MeleeFactor(shared);
                                ScaleDamage(shared, ItemFactor(_weaponByItemMap, recipe.m_item.name, WeaponBaseFactor(tier)) * melee);
                                // The game's per-level damage is recorded once, so the 0 case
                                // below always restores it and not a value written earlier.
                                if (!OriginalDamage.TryGetValue(shared, out HitData.DamageTypes baseDmg))
                                {
                                    baseDmg = shared.m_damagesPerLevel;
                                    OriginalDamage[shared] = baseDmg;
                                }
                                float perLevel = weaponPerLevel[tier];
                                // There are three cases. 0 keeps the game's growth times the melee
                                // bonus; Percent grows from the already boosted base, so the bonus
                                // is not applied twice; Fixed spreads the points and then adds the
                                // bonus, so 6 points become 7.5 at 25 percent.
                                shared.m_damagesPerLevel = perLevel <= 0f
                                    ? Combat(baseDmg, melee)
                                    : weaponMode == UpgradeMode.Percent
                                        ? Grown(shared.m_damages, baseDmg, weaponMode, perLevel)
                                        : Combat(Grown(shared.m_damages, baseDmg, weaponMode, perLevel), melee);
                                weapons++;
                            }
                        }
                    }
                }
            }

            // Called once per completed pass, after all shared data has been rewritten.
            BiomeGate.Invalidate();
            // The counts are of distinct shared data, not of recipes, because of the seen set
            // above.
            Shared.Log.LogInfo("QUAVETO: gear by tier set on " + weapons + " weapons, " + armor + " armor pieces, "
                + shields + " shields, " + ammo + " kinds of ammo and " + capes + " capes.");
        }
    }
}

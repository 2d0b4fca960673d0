/*
 * Defines progression tiers, the amulet-backed ability classes and the base type for abilities. It
 * also patches the game's crafting and equipment code so that class amulets upgrade across several
 * crafting stations and can be worn apart from other gear. An AbilityClass turns an amulet quality
 * into a tier through FirstTier, and from that tier gets the crafting station, cost and biome
 * tier. Its damage references are parsed from a comma-separated config string on first use and
 * cached until the string changes. Each Ability binds its config entries in Bind, and its cost,
 * cooldown, power and charges then read those entries, switching rules when the class plays by its
 * talent tree. EnsureRecipes needs ObjectDB to be loaded and fills the recipe and requirement maps
 * that the Harmony patches consult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// One progression tier: an id, two display names, the crafting station and station level it is
    /// made at, and a metal colour, all fixed at construction.
    /// </summary>
    internal sealed class AbilityTier
    {
        internal readonly string Id;
        internal readonly string English;
        internal readonly string Russian;
        internal readonly string Station;
        internal readonly int StationLevel;
        internal readonly Color Metal;

        internal AbilityTier(string id, string english, string russian, string station,
            int stationLevel, Color metal)
        {
            Id = id;
            English = english;
            Russian = russian;
            Station = station;
            StationLevel = stationLevel;
            Metal = metal;
        }

        /// <summary>
        /// The localization token is built from the lowercased id, so an id of "Iron" looks up
        /// "$quaveto_tier_iron".
        /// </summary>
        internal string LocalName { get { return Abilities.Localize("$quaveto_tier_" + Id.ToLowerInvariant()); } }

        /// <summary>
        /// Any station other than the black forge, workbench or galdr table, null included, falls
        /// through to the forge token.
        /// </summary>
        internal static string StationToken(string station)
        {
            if (station == CraftingStations.BlackForge) return "$piece_blackforge";
            if (station == CraftingStations.Workbench) return "$piece_workbench";
            if (station == CraftingStations.GaldrTable) return "$piece_magetable";
            return "$piece_forge";
        }
    }

    /// <summary>
    /// A class bound to one amulet item. It holds the weapon skills the class needs, the tier its
    /// first quality stands for, its abilities, its talent tree, and the damage references that
    /// place a damage value in a biome tier.
    /// </summary>
    internal sealed class AbilityClass
    {
        internal string Id;
        internal string Prefab;           // the amulet item
        internal string Donor;
        internal Skills.SkillType[] Weapons;
        internal Skills.SkillType[] TalentWeapons;
        internal bool NeedsShield;
        internal int FirstTier;
        internal bool TierPower;
        internal (string, int)[] Stations; // the amulet's crafting station and station level for a quality level, by quality (index 0 = level 1)
        internal string DefaultReference;
        internal string ReferenceEn;
        internal string ReferenceRu;
        /// <summary>
        /// The tier index that the first entry of the reference list belongs to; TierOfDamage,
        /// ReferenceForBiome and FirstTierName count from it rather than from FirstTier.
        /// </summary>
        internal int RefFirst = 1;
        internal bool DefaultOn = true;
        internal ConfigEntry<string> Reference; // comma-separated list of numbers
        /// <summary>
        /// Cache for References: the string last parsed and its result, which is reparsed only when
        /// the config value differs from that string.
        /// </summary>
        private string _parsedFrom;
        private float[] _parsed;
        /// <summary>
        /// Abilities usable now; Unlocked caps their count at Abilities.MaxSlots.
        /// </summary>
        internal readonly List<Ability> Pool = new List<Ability>();
        internal readonly List<Ability> Reserve = new List<Ability>();
        internal Action<float[], int, int> Color;
        internal PassiveAbility Passive;
        internal TalentTree Talents;
        internal ItemDrop.ItemData.SharedData Shared;
        internal Sprite[] Icons; // the amulet's icon, by quality level
        internal ConfigEntry<bool> Switch;
        internal ConfigEntry<float> DamagePerLevelEntry;
        internal ConfigEntry<float> FirstLevelDamageEntry;
        internal float DefaultFirstLevelDamage;

        internal string NameToken { get { return "$item_quaveto_class_" + Id.ToLowerInvariant(); } }
        /// <summary>
        /// The "_tree" suffix is added under the same condition WeaponsNow uses to pick
        /// TalentWeapons, so the gear text always names the weapon set actually required.
        /// </summary>
        internal string GearToken { get { return "$quaveto_ab_gear_" + Id.ToLowerInvariant() + (TalentWeapons != null && ClassTalents.IsOn(this) ? "_tree" : ""); } }
        internal Skills.SkillType[] WeaponsNow { get { return TalentWeapons != null && ClassTalents.IsOn(this) ? TalentWeapons : Weapons; } }

        /// <summary>
        /// A Stations entry overrides the tier's station only when it covers that quality
        /// (1-based). With three entries, quality 4 falls back to TierAt(4).Station.
        /// </summary>
        internal string StationAt(int quality)
        {
            return Stations != null && quality >= 1 && quality <= Stations.Length ? Stations[quality - 1].Item1 : TierAt(quality).Station;
        }
        internal int LevelAt(int quality)
        {
            return Stations != null && quality >= 1 && quality <= Stations.Length ? Stations[quality - 1].Item2 : TierAt(quality).StationLevel;
        }

        /// <summary>
        /// A class with no Switch entry bound counts as on.
        /// </summary>
        internal bool On { get { return Switch == null || Switch.Value; } }

        /// <summary>
        /// One quality per tier from FirstTier to the last, but never fewer than 1. With 8 tiers
        /// and FirstTier 2, qualities 1 to 6 map to tiers 2 to 7.
        /// </summary>
        internal int MaxQuality { get { return Math.Max(1, Abilities.Tiers.Length - FirstTier); } }
        /// <summary>
        /// Quality 1 costs the FirstTier tier and each further quality the next tier; unlike
        /// BiomeTier and TierAt, the index is not clamped here.
        /// </summary>
        internal (string, int)[] CostAt(int quality) { return Abilities.TierCost(FirstTier + quality - 1); }
        internal int BiomeTier(int quality) { return Mathf.Clamp(FirstTier + quality - 1, 0, Abilities.Tiers.Length - 1); }

        // The highest tier whose reference the damage reaches (with 5% headroom); below the first is none.
        internal int TierOfDamage(float damage)
        {
            // Starting one below RefFirst lets a damage under every reference return "none". The
            // loop keeps the last passing entry: with references 10, 20, 40 and RefFirst 1, a
            // damage of 19 passes 9.5 and 19, so the result is tier 2.
            int tier = RefFirst - 1;
            for (int i = 0; i < ReferenceCount; i++)
            {
                if (damage >= ReferenceForBiome(RefFirst + i) * 0.95f) tier = RefFirst + i;
            }
            return tier;
        }

        /// <summary>
        /// Number of pool abilities the class can slot: the pool size, capped at
        /// Abilities.MaxSlots.
        /// </summary>
        internal int Unlocked { get { return Math.Min(Abilities.MaxSlots, Pool.Count); } }
        /// <summary>
        /// Clamping makes any quality past the last tier keep returning the last tier.
        /// </summary>
        internal AbilityTier TierAt(int quality) { return Abilities.Tiers[Mathf.Clamp(FirstTier + quality - 1, 0, Abilities.Tiers.Length - 1)]; }
        internal string FirstTierName(bool russian) { AbilityTier t = Abilities.Tiers[Mathf.Clamp(RefFirst, 0, Abilities.Tiers.Length - 1)]; return russian ? t.Russian : t.English; }

        private float[] References
        {
            get
            {
                // A null Reference entry means the default string is what gets parsed and cached.
                string now = Reference?.Value ?? DefaultReference;
                if (_parsed == null || now != _parsedFrom)
                {
                    // If the configured string yields no positive numbers, fall back to the
                    // default, then to a single 1, so the array is never empty and
                    // ReferenceForBiome can always index it.
                    _parsed = Parse(now) ?? Parse(DefaultReference) ?? new float[] { 1f };
                    _parsedFrom = now;
                }
                return _parsed;
            }
        }
        private int ReferenceCount { get { return References.Length; } }
        /// <summary>
        /// Biomes before RefFirst read the first reference and biomes past the list read the last.
        /// With references 10, 20, 40 and RefFirst 1, biome 0 gives 10 and biome 5 gives 40.
        /// </summary>
        internal float ReferenceForBiome(int biome) { float[] r = References; return r[Mathf.Clamp(biome - RefFirst, 0, r.Length - 1)]; }

        /// <summary>
        /// Splits on commas and parses with the invariant culture, so decimals use a dot.
        /// Non-numbers and values of zero or below are dropped: "10, x, -3, 25" gives [10, 25].
        /// Null, empty or all-invalid input returns null, not an empty array.
        /// </summary>
        internal static float[] Parse(string value)
        {
            List<float> numbers = new List<float>();
            foreach (string part in (value ?? "").Split(','))
            {
                float number;
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number > 0f) numbers.Add(number);
            }

            return numbers.Count > 0 ? numbers.ToArray() : null;
        }
    }

    /// <summary>
    /// Base of every usable ability. Subclasses supply the defaults, names and Activate; this class
    /// binds the config entries and derives cost, cooldown, power and charges from them, using the
    /// defaults while an entry is unbound.
    /// </summary>
    internal abstract class Ability
    {
        internal readonly string Id;
        internal readonly string Token;
        internal readonly string IconFile;
        internal AbilityClass Class;
        internal Sprite Icon;

        private ConfigEntry<float> _cost;   // Adrenaline per use
        private ConfigEntry<float> _cooldown;
        internal bool OnBar;
        internal bool PoolUltimate;
        internal bool TreeUltimate;

        private ConfigEntry<float> _talentCost; // while the class plays by its tree
        private ConfigEntry<float> _eitrCost;   // paid per use, besides the adrenaline
        private ConfigEntry<float> _healthCost; // percent of current health, per use
        private ConfigEntry<float> _damagePerRank;
        private ConfigEntry<float> _cooldownCutPerRank;
        private ConfigEntry<int> _charges;
        private ConfigEntry<int> _chargeLevels;
        private ConfigEntry<int> _maxCharges;

        protected abstract float DefaultCost { get; }
        protected abstract float DefaultCooldown { get; }
        protected abstract string English { get; }
        protected abstract string Russian { get; }
        internal abstract bool Activate(Player player);

        /// <summary>
        /// While the class plays by its talent tree, TreeUltimate decides; otherwise, and for an
        /// ability with no class, PoolUltimate decides.
        /// </summary>
        internal bool Ultimate
        {
            get { return Class != null && ClassTalents.IsOn(Class) ? TreeUltimate : PoolUltimate; }
        }

        /// <summary>
        /// Subclasses return true to keep their own cooldown even on the hotbar; Bind then binds a
        /// cooldown entry for them too.
        /// </summary>
        protected virtual bool OwnCooldown { get { return false; } }

        protected Ability(string id, string iconFile)
        {
            Id = id;
            // Every display token derives from this lowercased id, and Levels.AbilityLevel looks
            // the upgrade level up by it as well.
            Token = "quaveto_ab_" + id.ToLowerInvariant();
            IconFile = iconFile;
        }

        internal string Name { get { return "$" + Token; } }
        internal string Summary { get { return "$" + Token + "_desc"; } }

        /// <summary>
        /// The talent cost applies only when the subclass defines one (DefaultTalentCost not
        /// negative) and the class plays by its tree. Both costs are floored at 0.
        /// </summary>
        internal float Cost
        {
            get
            {
                if (DefaultTalentCost >= 0f && Class != null && ClassTalents.IsOn(Class))
                    return Mathf.Max(0f, _talentCost != null ? _talentCost.Value : DefaultTalentCost);
                return Mathf.Max(0f, _cost != null ? _cost.Value : DefaultCost);
            }
        }
        /// <summary>
        /// The three defaults below also decide in Bind whether their setting exists at all.
        /// </summary>
        protected virtual float DefaultTalentCost { get { return -1f; } } // < 0 = never cheaper
        protected virtual float DefaultEitrCost { get { return 0f; } }    // 0  = no eitr cost at all
        protected virtual float DefaultHealthCost { get { return 0f; } }  // 0  = no health cost at all

        /// <summary>
        /// A non-positive default turns the eitr cost off whatever the config says, since its entry
        /// is then never bound.
        /// </summary>
        internal float EitrCost { get { return DefaultEitrCost <= 0f ? 0f : Mathf.Max(0f, _eitrCost != null ? _eitrCost.Value : DefaultEitrCost); } }
        /// <summary>
        /// Clamped to 0–90 percent, the same range the setting allows.
        /// </summary>
        internal float HealthCostPercent { get { return DefaultHealthCost <= 0f ? 0f : Mathf.Clamp(_healthCost != null ? _healthCost.Value : DefaultHealthCost, 0f, 90f); } }

        // On the hotbar every ability uses the shared cooldowns; off it, its own cooldown, cut per upgrade level but never below 1 s.
        internal float Cooldown
        {
            get
            {
                // Hotbar abilities without OwnCooldown ignore their own cooldown and share the
                // class-wide ultimate or ability cooldown.
                if (OnBar && !OwnCooldown) return Ultimate ? Abilities.UltimateCooldown : Abilities.AbilityCooldown;
                float own = Mathf.Max(0f, _cooldown != null ? _cooldown.Value : DefaultCooldown);
                float cut = CooldownCutPerRank * Upgrade;
                // With an own cooldown of 10 s, a cut of 2 s per level and upgrade 3, the cut is 6
                // and the result 4 s; at upgrade 6 it would be −2, so the 1 s floor applies. An
                // own cooldown already under 1 s, such as 0.5 s, is kept as is.
                return cut > 0f ? Mathf.Max(Mathf.Min(1f, own), own - cut) : own;
            }
        }

        internal int Upgrade
        {
            // Upgrade levels count only outside talent mode; while the tree is on this is 0, so
            // Power is 1 and no cooldown cut applies.
            get { return Class != null && ClassTalents.IsOn(Class) ? 0 : Levels.AbilityLevel(Token); }
        }

        protected virtual float DefaultDamagePerRank { get { return 0f; } }
        protected virtual float DefaultCooldownCutPerRank { get { return 0f; } }

        private float DamagePerRank { get { return Mathf.Max(0f, _damagePerRank != null ? _damagePerRank.Value : DefaultDamagePerRank); } }
        private float CooldownCutPerRank
        {
            // Zero on the hotbar, matching Bind, which binds this entry only for abilities off the
            // bar.
            get { return OnBar ? 0f : Mathf.Max(0f, _cooldownCutPerRank != null ? _cooldownCutPerRank.Value : DefaultCooldownCutPerRank); }
        }

        // 1 (no change) at level 0, up by DamagePerRank percent per level.
        internal float Power { get { return 1f + Upgrade * DamagePerRank / 100f; } }

        /// <summary>
        /// Describes the bonus at the given level, not the current one. With DamagePerRank 5, level
        /// 3 gives "+15% damage"; subclass parts follow, and all parts are joined with commas.
        /// </summary>
        internal string UpgradeText(int level)
        {
            List<string> parts = new List<string>();
            if (DamagePerRank > 0f)
                parts.Add(string.Format(Levels.L("+{0}% damage", "+{0}% урона"), Levels.Num(DamagePerRank * level)));
            if (CooldownCutPerRank > 0f)
                parts.Add(string.Format(Levels.L("−{0} s cooldown", "−{0} с перезарядки"), Levels.Num(CooldownCutPerRank * level)));
            UpgradeParts(parts, level);
            return string.Join(", ", parts);
        }
        /// <summary>
        /// Hook for subclasses to append their own per-level effects to the upgrade text.
        /// </summary>
        protected virtual void UpgradeParts(List<string> parts, int level) { }
        /// <summary>
        /// Helper for subclass bonuses: a per-level value floored at 0, times the current Upgrade,
        /// so it is zero while the class plays by its tree.
        /// </summary>
        protected float PerRank(ConfigEntry<float> entry, float fallback) { return Mathf.Max(0f, entry != null ? entry.Value : fallback) * Upgrade; }

        // The tags that open the two texts of a setting's description: EN + "..." + RU + "...".
        protected const string EN = "EN: ";
        protected const string RU = " RU: ";

        // The common shape of a per-upgrade-level line.
        protected ConfigEntry<float> BindPerRank(ConfigFile config, string section, ref int order,
            string key, float value, string english, string russian, float max)
        {
            // The key is the ability id plus the given suffix, the range is 0 to max, and order
            // advances so settings keep their binding order.
            return ConfigCategories.BindConfig<float>(config, section,
                Id + key, value,
                "EN: Every upgrade level of " + English + " bought with level points (up to " + Levels.MaxAbilityLevel + "): " + english + " RU: Каждый уровень улучшения способности «" + Russian + "» за очки уровня (до " + Levels.MaxAbilityLevel + "): " + russian,
                true, order++, new AcceptableValueRange<float>(0f, max));
        }

        /// <summary>
        /// A negative old default means there is nothing to retune; Bind passes a non-negative one
        /// to Shared.Retune when Abilities.Retuning is set.
        /// </summary>
        protected virtual float OldCost { get { return -1f; } }
        protected virtual float OldCooldown { get { return -1f; } }

        /// <summary>
        /// Binds in a fixed sequence: cost, talent cost, cooldown, eitr, health, per-level entries,
        /// charges, then subclass extras. Each bound entry takes the next order value. Entries
        /// whose defaults disable them stay null and their getters use the defaults.
        /// </summary>
        internal void Bind(ConfigFile config, string section, ref int order)
        {
            _cost = ConfigCategories.BindConfig<float>(config, section, Id + "Cost", DefaultCost,
                "EN: Adrenaline " + English + " costs. RU: Сколько адреналина стоит " + Russian + ".",
                true, order++, new AcceptableValueRange<float>(0f, 500f));
            if (DefaultTalentCost >= 0f) _talentCost = ConfigCategories.BindConfig<float>(config, section, Id + "TalentCost", DefaultTalentCost,
                "EN: Adrenaline " + English + " costs while the class plays by its talent tree. RU: Сколько адреналина стоит " + Russian + ", пока класс играет по древу талантов.",
                true, order++, new AcceptableValueRange<float>(0f, 500f));
            // A cooldown setting exists only when the ability uses its own cooldown; hotbar
            // abilities without OwnCooldown read the shared ones.
            if (!OnBar || OwnCooldown)
                _cooldown = ConfigCategories.BindConfig<float>(config, section, Id + "Cooldown", DefaultCooldown,
                    "EN: Seconds before " + English + " can be used again. RU: Через сколько секунд " + Russian + " можно применить снова.",
                    true, order++, new AcceptableValueRange<float>(0f, 600f));
            if (DefaultEitrCost > 0f) _eitrCost = ConfigCategories.BindConfig<float>(config, section, Id + "EitrCost", DefaultEitrCost,
                "EN: Eitr " + English + " costs besides its adrenaline. RU: Сколько эйтра стоит " + Russian + " сверх адреналина.",
                true, order++, new AcceptableValueRange<float>(0f, 500f));
            if (DefaultHealthCost > 0f) _healthCost = ConfigCategories.BindConfig<float>(config, section, Id + "HealthCostPercent", DefaultHealthCost,
                "EN: Percent of current health " + English + " costs, once per use (it never kills). RU: Сколько процентов текущего здоровья стоит " + Russian + ", один раз за применение (не убивает).",
                true, order++, new AcceptableValueRange<float>(0f, 90f));

            if (DefaultDamagePerRank > 0f) _damagePerRank = BindPerRank(config, section, ref order, "DamagePerRank", DefaultDamagePerRank,
                "this much more damage, in percent.", "столько процентов урона сверху.", 100f);
            if (DefaultCooldownCutPerRank > 0f && !OnBar) _cooldownCutPerRank = BindPerRank(config, section, ref order, "CooldownCutPerRank", DefaultCooldownCutPerRank,
                "this many seconds off the cooldown (never below 1 s).", "столько секунд долой с перезарядки (не меньше 1 с).", 60f);

            if (Abilities.Retuning)
            {
                if (OldCost >= 0f) Shared.Retune(_cost, OldCost);
                if (OldCooldown >= 0f) Shared.Retune(_cooldown, OldCooldown);
            }

            // Charge settings exist only for abilities whose defaults give more than one charge or
            // growth with amulet level.
            if (HasChargeSettings)
            {
                _charges = ConfigCategories.BindConfig<int>(config, section, Id + "Charges", DefaultCharges,
                    "EN: Charges of " + English + " with a first-level amulet: it can be used this many times in a row, paying its adrenaline each time, and each used charge comes back after the cooldown, one at a time. RU: Зарядов у способности «" + Russian + "» с амулетом 1-го уровня: столько раз подряд её можно применить, каждый раз платя адреналином, а каждый потраченный заряд возвращается через перезарядку, по одному.",
                    true, order++, new AcceptableValueRange<int>(1, 8));
                _chargeLevels = ConfigCategories.BindConfig<int>(config, section, Id + "ChargeEveryLevels", DefaultChargeLevels,
                    "EN: One more charge for every this many amulet levels (3: one more at levels 3 and 6), but only while the amulet holds enough adrenaline to pay for all its charges at once. 0 = the charges do not grow with the level. RU: Ещё один заряд за каждые столько уровней амулета (3: ещё по одному на 3-м и 6-м уровнях), но только если амулет вмещает адреналин на все заряды сразу. 0 — число зарядов с уровнем не растёт.",
                    true, order++, new AcceptableValueRange<int>(0, 8));
                _maxCharges = ConfigCategories.BindConfig<int>(config, section, Id + "MaxCharges", DefaultMaxCharges,
                    "EN: Most charges at any amulet level. RU: Наибольшее число зарядов при любом уровне амулета.",
                    true, order++, new AcceptableValueRange<int>(1, 8));
            }
            BindExtra(config, section, ref order);
        }

        protected virtual int DefaultCharges { get { return 1; } }
        protected virtual int DefaultChargeLevels { get { return 0; } } // 0 = no amulet-level growth
        protected virtual int DefaultMaxCharges { get { return 4; } }

        /// <summary>
        /// Whether the subclass defaults call for charge settings at all; HasCharges adds the
        /// talent-mode rule on top.
        /// </summary>
        private bool HasChargeSettings { get { return DefaultCharges > 1 || DefaultChargeLevels > 0; } }
        /// <summary>
        /// Charges never apply while the class plays by its talent tree.
        /// </summary>
        internal bool HasCharges { get { return HasChargeSettings && (Class == null || !ClassTalents.IsOn(Class)); } }

        /// <summary>
        /// With start 2, one more every 3 levels and a maximum of 4, quality 6 gives 2 + 6/3 = 4.
        /// If the cost is 30 and the maximum adrenaline at that biome tier is 100, floor(100/30) =
        /// 3 charges are affordable, so 3 are shown. Quality 2 gives 2 + 0 = 2.
        /// </summary>
        internal int ChargesAt(int quality)
        {
            if (!HasCharges) return 1;
            int start = Mathf.Clamp(_charges != null ? _charges.Value : DefaultCharges, 1, 8);
            int every = Mathf.Clamp(_chargeLevels != null ? _chargeLevels.Value : DefaultChargeLevels, 0, 8);
            // The limit is never below start, so a smaller configured maximum does not remove the
            // base charges.
            int limit = Mathf.Max(start, Mathf.Clamp(_maxCharges != null ? _maxCharges.Value : DefaultMaxCharges, 1, 8));
            // Max(1, quality) keeps a quality of 0 from counting as fewer levels than the first.
            int shown = Mathf.Min(limit, every > 0 ? start + Mathf.Max(1, quality) / every : start);
            if (shown > start && Cost > 0f && Class != null)
            {
                // The small addition lets an exact multiple that floating point lands just under,
                // such as 90/30, still count as whole.
                int affordable = Mathf.FloorToInt(Abilities.MaxAdrenalineAt(Class.BiomeTier(quality)) / Cost + 0.001f);
                // Only the growth above start is capped by affordability; the start count is
                // always granted.
                shown = Mathf.Max(start, Mathf.Min(shown, affordable));
            }

            return shown;
        }

        protected virtual void BindExtra(ConfigFile config, string section, ref int order) { }

        internal virtual void Register() { }

        /// <summary>
        /// By default the ability is ready exactly when the caller reports the class weapon;
        /// subclasses can add conditions.
        /// </summary>
        internal virtual bool WeaponReady(Player player, bool classWeapon)
        {
            return classWeapon;
        }
        internal virtual string WeaponMissing(AbilityClass c)
        {
            // The message names the ability and the class gear; the gear text follows talent mode
            // through GearToken.
            return Abilities.Format("$msg_quaveto_ab_weapon", Abilities.Localize(Name), Abilities.Localize(c.GearToken));
        }

        /// <summary>
        /// Hooks for subclasses; the defaults show no numbers, never arm or intercept, and use the
        /// ability's own icon on the HUD.
        /// </summary>
        internal virtual string Numbers(Player player) { return null; }

        internal virtual bool IsArmed(Player player) { return false; }
        internal virtual bool Intercept(Player player) { return false; }

        internal virtual Sprite HudIcon(Player player) { return Icon; }
    }

    /// <summary>
    /// Ties the class amulets into crafting and equipping through Harmony patches that act only on
    /// recipes collected by EnsureRecipes and items Abilities.ClassOf recognizes.
    /// </summary>
    internal static class AbilityAmulet
    {
        // One upgrade recipe for every further station the amulet's quality levels are crafted on.
        internal static void AddUpgradeRecipes(AbilityClass c)
        {
            // Seeding with the first quality's station means only stations new to later qualities
            // get a recipe. Stations forge, forge, black forge, forge give one extra recipe at the
            // black forge, at quality 3's station level.
            HashSet<string> used = new HashSet<string> { c.StationAt(1) };
            for (int quality = 2; quality <= c.MaxQuality; quality++)
            {
                string station = c.StationAt(quality);
                if (!used.Add(station)) continue;
                // The name is unique per amulet and station. EnsureRecipes later replaces the
                // requirements of every recipe for this prefab, so this one ends up with the
                // shared cost list.
                RecipeConfig config = new RecipeConfig
                {
                    Name = UpgradeRecipeName(c, station),
                    Item = c.Prefab,
                    CraftingStation = station,
                    RepairStation = station,
                    MinStationLevel = c.LevelAt(quality),
                    Requirements = new[] { new RequirementConfig("Bronze", 1, 0, true) }
                };
                ItemManager.Instance.AddRecipe(new CustomRecipe(config));
            }
        }

        private static string UpgradeRecipeName(AbilityClass c, string station)
        {
            return "Recipe_" + c.Prefab + "_" + station;
        }

        /// <summary>
        /// Clears both maps first, so a repeated call leaves no entries from earlier runs. Each
        /// amulet gets one requirement list covering all its qualities. Only quality 1 amounts are
        /// set in the requirement itself; TierCostPatch uses TierCosts to charge every other entry
        /// at its own quality. Items missing from ObjectDB are logged and skipped.
        /// </summary>
        internal static void EnsureRecipes(bool enabled)
        {
            TierCosts.Clear();
            Recipes.Clear();
            foreach (AbilityClass c in Abilities.Classes)
            {
                if (c.Shared == null) continue;
                List<Piece.Requirement> costs = new List<Piece.Requirement>();
                for (int quality = 1; quality <= c.MaxQuality; quality++)
                {
                    foreach ((string item, int amount) in c.CostAt(quality))
                    {
                        ItemDrop drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                        if (drop == null) { Shared.Log.LogWarning("QUAVETO: " + c.Prefab + " tier " + quality + " needs unknown item " + item); continue; }
                        Piece.Requirement r = new Piece.Requirement
                        {
                            m_resItem = drop,
                            m_amount = quality == 1 ? amount : 0,
                            m_amountPerLevel = 0,
                            m_recover = true
                        };
                        TierCosts[r] = (quality, amount);
                        costs.Add(r);
                    }
                }
                Piece.Requirement[] resources = costs.ToArray();
                string first = c.StationAt(1);
                foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                {
                    // Matching by prefab name catches the base recipe and every upgrade recipe
                    // from AddUpgradeRecipes, so all of them share the same resources.
                    if (recipe == null || recipe.m_item == null || recipe.m_item.gameObject.name != c.Prefab) continue;
                    recipe.m_resources = resources;
                    // A recipe is enabled only when the caller enables recipes and the class
                    // switch is on.
                    recipe.m_enabled = enabled && c.On;
                    // Recipes on any station other than the first quality's can only upgrade; a
                    // recipe with no station is not marked.
                    recipe.m_noCraftOnlyUpgrade = recipe.m_craftingStation != null
                        && recipe.m_craftingStation.gameObject.name != first;
                    Recipes[recipe] = c;
                }
            }
        }

        private static readonly Dictionary<Piece.Requirement, (int Quality, int Amount)> TierCosts = new Dictionary<Piece.Requirement, (int, int)>();
        private static readonly Dictionary<Recipe, AbilityClass> Recipes = new Dictionary<Recipe, AbilityClass>();

        /// <summary>
        /// True only for recipes collected by the latest EnsureRecipes, and it also returns their
        /// class.
        /// </summary>
        private static bool IsOurs(Recipe recipe, out AbilityClass c)
        {
            c = null;
            return recipe != null && Recipes.TryGetValue(recipe, out c);
        }

        private static readonly Dictionary<string, CraftingStation> Stations = new Dictionary<string, CraftingStation>();

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketItem = Shared.FieldRef<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        /// <summary>
        /// Caches station components by prefab name. A cached entry that compares as null,
        /// including a destroyed one, is looked up again.
        /// </summary>
        private static CraftingStation StationOf(string name)
        {
            CraftingStation station;
            if (Stations.TryGetValue(name, out station) && station != null) return station;
            GameObject prefab = PrefabManager.Instance?.GetPrefab(name);
            station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            Stations[name] = station;
            return station;
        }

        /// <summary>
        /// Clears the equipped flag directly instead of calling the game's unequip, then lets
        /// Abilities and AmuletBonus react to the change.
        /// </summary>
        private static void TakeOff(Player player, ItemDrop.ItemData item)
        {
            item.m_equipped = false;
            Abilities.OnTakenOff(player, item);
            AmuletBonus.Refresh(player);
        }

        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        private static class TierCostPatch
        {
            /// <summary>
            /// A requirement in TierCosts is charged only at the quality it was registered for. An
            /// item registered for quality 3 with amount 5 gives 5 for quality 3 and 0 otherwise;
            /// other requirements run the original method.
            /// </summary>
            private static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                (int Quality, int Amount) cost;
                if (!TierCosts.TryGetValue(__instance, out cost)) return true;
                __result = qualityLevel == cost.Quality ? cost.Amount : 0;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "RequiredCraftingStation")]
        private static class StationPatch
        {
            /// <summary>
            /// Replaces the station check for amulet recipes. Quality 1 uses the recipe's own
            /// station and minimum level, and higher qualities use the class's station table. The
            /// player must stand at a station with the same name that is not an extension, and the
            /// level is checked only when checkLevel is set. A station prefab that cannot be found
            /// makes the check fail.
            /// </summary>
            private static bool Prefix(Player __instance, Recipe recipe, int qualityLevel, bool checkLevel, ref bool __result)
            {
                AbilityClass c;
                if (!IsOurs(recipe, out c))
                    return true;

                CraftingStation current = __instance.GetCurrentCraftingStation();
                string name;
                int level;
                if (qualityLevel <= 1)
                {
                    name = recipe.m_craftingStation != null ? recipe.m_craftingStation.gameObject.name : c.StationAt(1);
                    level = recipe.m_minStationLevel;
                }
                else
                {
                    name = c.StationAt(qualityLevel);
                    level = c.LevelAt(qualityLevel);
                }

                CraftingStation needed = StationOf(name);
                __result = current != null && !current.m_upgrader && needed != null
                    && current.m_name == needed.m_name
                    && (!checkLevel || current.GetLevel(true) >= level);
                return false;
            }
        }

        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStation))]
        private static class ShownStationPatch
        {
            /// <summary>
            /// For qualities above 1, the displayed station follows StationAt; if that prefab
            /// cannot be found, the original result stays.
            /// </summary>
            private static void Postfix(Recipe __instance, int quality, ref CraftingStation __result)
            {
                AbilityClass c;
                if (quality > 1 && IsOurs(__instance, out c))
                    __result = StationOf(c.StationAt(quality)) ?? __result;
            }
        }

        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
        private static class ShownLevelPatch
        {
            /// <summary>
            /// For qualities above 1, the displayed station level follows LevelAt.
            /// </summary>
            private static void Postfix(Recipe __instance, int quality, ref int __result)
            {
                AbilityClass c;
                if (quality > 1 && IsOurs(__instance, out c))
                    __result = c.LevelAt(quality);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        private static class NoForgeOfPotentialPatch
        {
            // Refuses an amulet craft at an extension station or beyond MaxQuality. It is skipped
            // when discover is set or when the original already said no.
            private static void Postfix(Player __instance, Recipe recipe, bool discover, int qualityLevel, ref bool __result)
            {
                AbilityClass c;
                if (!__result || discover || !IsOurs(recipe, out c))
                    return;

                CraftingStation current = __instance.GetCurrentCraftingStation();
                if ((current != null && current.m_upgrader) || qualityLevel > c.MaxQuality)
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")]
        private static class IconPatch
        {
            /// <summary>
            /// Classes are matched by shared item data, and the icon is picked by quality, clamped
            /// to the icon array. A null icon keeps the original, and the first matching class ends
            /// the search.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
            {
                foreach (AbilityClass c in Abilities.Classes)
                    if (c.Shared != null && __instance.m_shared == c.Shared && c.Icons != null)
                    {
                        Sprite own = c.Icons[Mathf.Clamp(__instance.m_quality, 1, c.Icons.Length) - 1];
                        if (own != null)
                        {
                            __result = own;
                        }
                        return;
                    }
            }
        }

        // Equipping an amulet takes any other worn amulet off instead of refusing.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class EquipPatch
        {
            /// <summary>
            /// Other items go to the original. Without OwnSlot, every other worn class amulet
            /// except the trinket-slot one is taken off, then the original equips. With OwnSlot,
            /// the original is skipped. The item must be in the inventory, and the player must not
            /// be attacking or dodging. Another amulet in the trinket slot is unequipped normally
            /// and the rest are taken off. Then the flag is set, the effect is played and the
            /// bonuses are refreshed.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
            {
                if (Abilities.ClassOf(item) == null) return true;
                if (!Abilities.OwnSlot)
                {
                    Player taker = __instance as Player;
                    if (taker != null)
                        foreach (ItemDrop.ItemData worn in taker.GetInventory().GetAllItems())
                        {
                            bool trinket = AbilityAmulet.TrinketItem != null && AbilityAmulet.TrinketItem.Invoke(taker) == worn;
                            if (worn != item && worn.m_equipped && !trinket && Abilities.ClassOf(worn) != null)
                                AbilityAmulet.TakeOff(taker, worn);
                        }
                    return true;
                }

                __result = false;
                Player player = __instance as Player;
                if (player == null || !player.GetInventory().ContainsItem(item) || player.InAttack() || player.InDodge())
                    return false;

                foreach (ItemDrop.ItemData other in player.GetInventory().GetAllItems())
                    if (other != item && other.m_equipped && Abilities.ClassOf(other) != null)
                    {
                        if (AbilityAmulet.TrinketItem != null && AbilityAmulet.TrinketItem.Invoke(player) == other)
                            player.UnequipItem(other, false);
                        else
                            AbilityAmulet.TakeOff(player, other);
                    }

                item.m_equipped = true;
                if (triggerEquipEffects && item.m_shared.m_equipEffect != null)
                    item.m_shared.m_equipEffect.Create(player.transform.position + Vector3.up, player.transform.rotation);
                AmuletBonus.Refresh(player);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class UnequipPatch
        {
            /// <summary>
            /// An amulet in the trinket slot is reported as taken off and then unequipped by the
            /// original. For any other class amulet the original is always skipped, and a worn one
            /// has only its flag cleared through TakeOff.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (Abilities.ClassOf(item) == null) return true;
                Player p1 = __instance as Player;
                if (p1 != null && AbilityAmulet.TrinketItem != null && AbilityAmulet.TrinketItem.Invoke(p1) == item)
                {
                    if (item.m_equipped) Abilities.OnTakenOff(p1, item);
                    return true;
                }
                Player p2 = __instance as Player;
                if (p2 != null && item.m_equipped) { AbilityAmulet.TakeOff(p2, item); return false; }
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
        private static class IsEquippedPatch
        {
            /// <summary>
            /// Makes a class amulet that is flagged as equipped and still in the inventory count as
            /// equipped even when the original check says no.
            /// </summary>
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!__result && item != null && item.m_equipped && Abilities.ClassOf(item) != null
                    && __instance.GetInventory().ContainsItem(item))
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
        private static class UnequipAllPatch
        {
            /// <summary>
            /// Runs after the original so that class amulets still flagged as worn, such as those
            /// held outside the game's slots, are also taken off.
            /// </summary>
            private static void Postfix(Humanoid __instance)
            {
                Player player = __instance as Player;
                if (player == null || player.GetInventory() == null) return;
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    if (item.m_equipped && Abilities.ClassOf(item) != null) AbilityAmulet.TakeOff(player, item);
            }
        }
    }
}

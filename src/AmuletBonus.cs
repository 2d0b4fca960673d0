/*
 * Adds bonuses that apply while the local player wears a class amulet, for as long as the class's
 * talents are off. Bind creates each class's config entries, and every change to them bumps a
 * version counter. Refresh runs every half second from a Player.Update postfix. It finds the worn
 * class's Bonus row, then adds, rebuilds or removes one SE_Stats status effect configured for the
 * amulet's quality, and records what it applied in the _active fields. The Harmony patches for
 * spread, arrow drop, max values, atgeir damage and reload read those fields through Value, so
 * they act only while that effect is on the local player. Describe builds the Abilities tab text
 * from the same MainAt and SecondAt numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
/// <summary>
/// Bonuses of a class amulet that apply while it is worn, on top of the abilities it grants: levels added to
/// its class's skills and a class bonus (slash damage, crossbow reload, arrow accuracy, stamina, health and armor,
/// eitr regeneration, max eitr, stronger tamed beasts). Off (WornBonuses false) and the amulet only gives its abilities.
/// The bonus lives in a status effect (SE_QUAVETO_Worn + class) applied while the class amulet is worn, checked twice a
/// second from the local player's Update.
/// </summary>
internal static class AmuletBonus
{
    /// <summary>
    /// What a Bonus row's main slot (Kind) or extra slot (Kind2) grants. None marks a row with no
    /// extra, and KindText and SecondAt return nothing for it. Health has no case of its own in
    /// KindText's switch and is handled by the default branch.
    /// </summary>
    private enum Kind { None, Slash, Reload, Accuracy, Stamina, Health, EitrRegen, StaminaRegen, Pierce, WeaponDamage, Eitr, TamedBoost }

    /// <summary>
    /// One row per class. The table fills the static definition fields, Bind fills the ConfigEntry
    /// fields, Of caches Class on every lookup, and Configure creates Effect and Hash the first
    /// time the class's effect is applied.
    /// </summary>
    private sealed class Bonus
    {
        internal string ClassId;
        /// <summary>
        /// Configure reads only the first two entries, as the status effect has just two skill
        /// slots.
        /// </summary>
        internal Skills.SkillType[] Skills;
        internal Kind Kind;
        /// <summary>
        /// Key is bound in the section "Abilities." + ClassId, so rows that share a key name, such
        /// as WornEitr, still get separate entries.
        /// </summary>
        internal string Key;          // config key of the main bonus
        /// <summary>
        /// Default is both the config default and the fallback while Extra is unbound. Max is the
        /// top of the config range and also the cap in ExtraValue and MainAt.
        /// </summary>
        internal float Default;
        internal float Max;
        internal string English;
        internal string Russian;
        /// <summary>
        /// PerLevel values are scaled by quality minus one, so a level 1 amulet gets only the Key
        /// value.
        /// </summary>
        internal string PerLevelKey;                  // extra per level (see MainAt); null = none
        internal float PerLevelDefault;
        internal string PerLevelEnglish;
        internal string PerLevelRussian;
        /// <summary>
        /// Kind2 values are scaled by the full quality, so level 1 already counts once.
        /// </summary>
        internal Kind Kind2;          // stackable extra that scales with every quality level (see SecondAt)
        internal string Key2;
        internal float Default2;
        internal string English2;
        internal string Russian2;
        internal bool EveryLevel;     // Key is per level and every quality level counts, the first included (beastmaster): +Key x quality
        internal ConfigEntry<float> Skill;
        internal ConfigEntry<float> Extra;
        internal ConfigEntry<float> PerLevel;
        internal ConfigEntry<float> Extra2;
        /// <summary>
        /// Set by Of whenever the row is looked up. Configure reads the name token and icons from
        /// it, so it is null until a class has been matched.
        /// </summary>
        internal AbilityClass Class;
        /// <summary>
        /// A single instance per class, created by Configure and reused, with its fields rewritten
        /// on each re-apply.
        /// </summary>
        internal SE_Stats Effect;
        /// <summary>
        /// NameHash of Effect's fixed name, used with SEMan to test for the effect and remove it.
        /// It is only meaningful once Effect exists, which is why Refresh checks Effect != null
        /// first.
        /// </summary>
        internal int Hash;

        /// <summary>
        /// Falls back to 10 before Bind has run and clamps to the same 0..100 range the config
        /// entry enforces.
        /// </summary>
        internal float SkillValue { get { return Mathf.Clamp(Skill?.Value ?? 10f, 0f, 100f); } }
        /// <summary>
        /// Falls back to the table Default before Bind and clamps to 0..Max, so an edited config
        /// file can't exceed Max.
        /// </summary>
        internal float ExtraValue { get { return Mathf.Clamp(Extra?.Value ?? Default, 0f, Max); } }

        // The main bonus at the amulet's quality: Key at level 1 plus PerLevel for every step above
        // (with EveryLevel: Key for every level).
        internal float MainAt(int quality)
        {
            // Beastmaster: Key 5 at quality 8 gives 5 x 8 = 40, capped at Max (200). Quality 0 is
            // counted as 1.
            if (EveryLevel) { return Mathf.Clamp(ExtraValue * Mathf.Max(1, quality), 0f, Max); }
            // Crossbowman at quality 8: 3 x (8 - 1) = 21. A negative setting counts as 0, and
            // quality 1 or 0 adds nothing.
            float perLevel = PerLevelKey != null ? Mathf.Max(0f, PerLevel?.Value ?? PerLevelDefault) * Mathf.Max(0, quality - 1) : 0f;
            // Continuing the example, 10 + 21 = 31, and the result is clamped so reload and
            // accuracy never pass 90.
            return Mathf.Clamp(ExtraValue + perLevel, 0f, Max);
        }
        // The extra bonus: a stackable effect that scales with every quality level, the first included (spearman damage).
        internal float SecondAt(int quality)
        { return Kind2 == Kind.None ? 0f : Mathf.Max(0f, Extra2?.Value ?? Default2) * Mathf.Max(1, quality); }

        /// <summary>
        /// Returns the slot whose kind matches and 0 for kinds the class lacks. This lets Configure
        /// ask every class for slash, pierce, regen and damage alike. A Kind.None query gives 0,
        /// because SecondAt returns 0 when Kind2 is None.
        /// </summary>
        internal float At(Kind kind, int quality)
        { return kind == Kind ? MainAt(quality) : (kind == Kind2 ? SecondAt(quality) : 0f); }
    }

    /// <summary>
    /// Of matches ClassId against AbilityClass.Id and the first match wins. The tank row has no
    /// extra slot: its armor comes from the WornArmor entries that Bind creates for the Health row.
    /// The beastmaster row uses EveryLevel and has no per-level key.
    /// </summary>
    private static readonly Bonus[] Bonuses = new[]
    {
        new Bonus { ClassId = "Swordsman", Skills = new[] { Skills.SkillType.Swords }, Kind = Kind.Slash, Key = "WornSlashDamage", Default = 10f, Max = 100f,
                    English = "Percent more slash damage while the amulet is worn (every weapon's slash).",
                    Russian = "На сколько процентов больше режущего урона, пока амулет надет (режущий урон любого оружия).",
                    // Every quality level counts (the first included, like the spearman's damage bonus).
                    Kind2 = Kind.StaminaRegen, Key2 = "WornStaminaRegenPerLevel", Default2 = 5f,
                    English2 = "Percent faster stamina regeneration for every amulet level, the first included (5: +5% at level 1, +40% at level 8).",
                    Russian2 = "На сколько процентов быстрее восстанавливается выносливость за каждый уровень амулета, включая первый (5: +5% на 1-м уровне, +40% на 8-м)." },
        new Bonus { ClassId = "Crossbowman", Skills = new[] { Skills.SkillType.Crossbows }, Kind = Kind.Reload, Key = "WornReloadFaster", Default = 10f, Max = 90f,
                    English = "Percent shorter crossbow reload while a level 1 amulet is worn; WornReloadPerLevel adds to it for every level above. 25 makes a 4 s reload 3 s; the crossbow skill still halves it toward level 100.",
                    Russian = "На сколько процентов короче перезарядка арбалета с амулетом 1-го уровня; WornReloadPerLevel прибавляется за каждый уровень выше. 25 делает из 4 с 3 с; навык арбалетов по-прежнему сокращает её вдвое к 100-му уровню.",
                    PerLevelKey = "WornReloadPerLevel", PerLevelDefault = 3f,
                    PerLevelEnglish = "Percent more off the crossbow reload for every amulet level above the first (10 + 3 x 7 = 31% at level 8).",
                    PerLevelRussian = "На сколько процентов ещё короче перезарядка за каждый уровень амулета выше первого (10 + 3 x 7 = 31% на 8-м уровне).",
                    // Every quality level counts (the first included, like the spearman's damage bonus).
                    Kind2 = Kind.Pierce, Key2 = "WornPiercePerLevel", Default2 = 2f,
                    English2 = "Percent more pierce damage (every weapon's pierce) for every amulet level, the first included (2: +16% at level 8).",
                    Russian2 = "На сколько процентов больше колющего урона (колющий урон любого оружия) за каждый уровень амулета, включая первый (2: +16% на 8-м уровне)." },
        new Bonus { ClassId = "Archer", Skills = new[] { Skills.SkillType.Bows }, Kind = Kind.Accuracy, Key = "WornAccuracy", Default = 10f, Max = 90f,
                    English = "Percent less arrow spread and less arrow drop (gravity) while a level 1 amulet is worn; WornAccuracyPerLevel adds to it for every level above: bow shots fly truer and flatter.",
                    Russian = "На сколько процентов меньше разброс стрел и их падение (гравитация) с амулетом 1-го уровня; WornAccuracyPerLevel прибавляется за каждый уровень выше: стрелы из лука летят точнее и прямее.",
                    PerLevelKey = "WornAccuracyPerLevel", PerLevelDefault = 3f,
                    PerLevelEnglish = "Percent less spread and drop for every amulet level above the first (10 + 3 x 7 = 31% at level 8).",
                    PerLevelRussian = "На сколько процентов ещё меньше разброс и падение за каждый уровень амулета выше первого (10 + 3 x 7 = 31% на 8-м уровне).",
                    // Every quality level counts (the first included, like the spearman's damage bonus).
                    Kind2 = Kind.StaminaRegen, Key2 = "WornStaminaRegenPerLevel", Default2 = 4f,
                    English2 = "Percent faster stamina regeneration for every amulet level, the first included (4: +32% at level 8).",
                    Russian2 = "На сколько процентов быстрее восстанавливается выносливость за каждый уровень амулета, включая первый (4: +32% на 8-м уровне)." },
        new Bonus { ClassId = "Spearman", Skills = new[] { Skills.SkillType.Spears, Skills.SkillType.Polearms }, Kind = Kind.Stamina, Key = "WornStamina", Default = 50f, Max = 500f,
                    English = "Extra maximum stamina while the amulet is worn.",
                    Russian = "Прибавка к максимальной выносливости, пока амулет надет.",
                    Kind2 = Kind.WeaponDamage, Key2 = "WornDamagePerLevel", Default2 = 2f,
                    English2 = "Percent more damage of spears and atgeirs (all their damage, abilities too) for every amulet level, the first included (2: +16% at level 8).",
                    Russian2 = "На сколько процентов больше урон копий и атгейров (весь их урон, и способностей тоже) за каждый уровень амулета, включая первый (2: +16% на 8-м уровне)." },
        new Bonus { ClassId = "Tank", Skills = new[] { Skills.SkillType.Blocking }, Kind = Kind.Health, Key = "WornHealth", Default = 50f, Max = 500f,
                    English = "Extra maximum health while the amulet is worn.",
                    Russian = "Прибавка к максимальному здоровью, пока амулет надет." },
        new Bonus { ClassId = "Mage", Skills = new[] { Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic }, Kind = Kind.EitrRegen, Key = "WornEitrRegen", Default = 20f, Max = 500f,
                    English = "Percent faster eitr regeneration while the amulet is worn; added to other bonuses like the vanilla ones (two +50% make +100%).",
                    Russian = "На сколько процентов быстрее восстанавливается эйтр, пока амулет надет; складывается с другими прибавками, как ванильные (две по +50% дают +100%)." },
        new Bonus { ClassId = "Priest", Skills = new[] { Skills.SkillType.Clubs }, Kind = Kind.Eitr, Key = "WornEitr", Default = 0f, Max = 500f,
                    English = "Max eitr while a level 1 amulet is worn; WornEitrPerLevel adds to it for every level above.",
                    Russian = "Прибавка к запасу эйтра с амулетом 1-го уровня; WornEitrPerLevel прибавляется за каждый уровень выше.",
                    PerLevelKey = "WornEitrPerLevel", PerLevelDefault = 0f,
                    PerLevelEnglish = "Max eitr added for every amulet level above the first (0 by default: the priest uses no eitr for now).",
                    PerLevelRussian = "Сколько запаса эйтра прибавляется за каждый уровень амулета выше первого (по умолчанию 0: жрец пока не использует эйтр)." },
        new Bonus { ClassId = "Necromancer", Skills = new[] { Skills.SkillType.Knives }, Kind = Kind.Eitr, Key = "WornEitr", Default = 20f, Max = 500f,
                    English = "Max eitr while a level 1 amulet is worn; WornEitrPerLevel adds to it for every level above.",
                    Russian = "Прибавка к запасу эйтра с амулетом 1-го уровня; WornEitrPerLevel прибавляется за каждый уровень выше.",
                    PerLevelKey = "WornEitrPerLevel", PerLevelDefault = 10f,
                    PerLevelEnglish = "Max eitr added for every amulet level above the first (20 + 10 x 6 = 80 at level 7).",
                    PerLevelRussian = "Сколько запаса эйтра прибавляется за каждый уровень амулета выше первого (20 + 10 x 6 = 80 на 7-м уровне)." },
        new Bonus { ClassId = "Beastmaster", Skills = new[] { Skills.SkillType.Bows, Skills.SkillType.Crossbows }, Kind = Kind.TamedBoost, Key = "WornTamedPerLevel", Default = 5f, Max = 200f,
                    EveryLevel = true,
                    English = "Percent more health and damage of your own tamed and summoned beasts within WornTamedRadius, for every amulet level, the first included (5: +5% at level 1, +40% at level 8).",
                    Russian = "На сколько процентов больше здоровья и урона у ваших прирученных и призванных зверей в радиусе WornTamedRadius, за каждый уровень амулета, включая первый (5: +5% на 1-м уровне, +40% на 8-м)." }
    };

    /// <summary>
    /// Accessors for Attack's character, weapon and ammo fields, fetched once through
    /// Shared.FieldRef. The spread patch checks each one for null before calling it.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = Shared.FieldRef<Attack, Humanoid>("m_character");
    private static readonly HarmonyLib.AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = Shared.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
    private static readonly HarmonyLib.AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackAmmo = Shared.FieldRef<Attack, ItemDrop.ItemData>("m_ammoItem");

    /// <summary>
    /// While this is still null, before Bind, On treats worn bonuses as enabled.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _tankArmor;       // flat armor a level-1 tank amulet adds while worn (see TankArmor)
    private static ConfigEntry<float> _tankArmorPerLevel; // flat armor added for every amulet level above the first
    /// <summary>
    /// A single static entry, bound in the beastmaster's section, since only that row has
    /// Kind.TamedBoost.
    /// </summary>
    private static ConfigEntry<float> _tamedRadius;     // meters within which the beastmaster amulet boosts his own beasts
    // Last applied state, so we don't churn effects when nothing changed.
    private static Bonus _active;
    /// <summary>
    /// The player the effect was last applied to. Value refuses any other character, so a new local
    /// player instance never reads stale state.
    /// </summary>
    private static Player _activePlayer;
    /// <summary>
    /// The quality Configure last used. Value and the patches compute numbers at this quality, not
    /// at the quality the amulet has now.
    /// </summary>
    private static int _activeQuality;
    /// <summary>
    /// Starts at -1, so the first Refresh never counts as unchanged and always runs the removal
    /// pass once.
    /// </summary>
    private static int _activeVersion = -1;
    private static int _version;    // bumped when settings change, so everything is re-applied
    /// <summary>
    /// The Time.time before which TickPatch skips Refresh.
    /// </summary>
    private static float _nextCheck;

    /// <summary>
    /// Also true before Bind has run.
    /// </summary>
    private static bool On { get { return _enabled == null || _enabled.Value; } }

    /// <summary>
    /// Binds the WornBonuses switch and then each class's entries. Every entry gets a
    /// SettingChanged handler that bumps _version, so the next Refresh rebuilds the effect with the
    /// new numbers.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        _enabled = ConfigCategories.BindConfig(config, "Abilities", "WornBonuses", true,
            "EN: When true, a class amulet gives bonuses just by being worn: +WornSkill to its class's weapon skills " +
            "(tank: blocking; mage: elemental and blood magic) and the class's own bonus (swordsman slash damage, crossbowman reload, archer accuracy, " +
            "spearman stamina, tank health, mage eitr regeneration; see each class's section). False: the amulet only gives its abilities. " +
            "RU: Если true, классовый амулет даёт бонусы, просто пока надет: +WornSkill к навыкам оружия класса (у танка — к блоку, у мага — к магии стихий и крови) и свой бонус класса (мечник — режущий урон, арбалетчик — перезарядка, лучник — точность, копьеносец — выносливость, танк — здоровье, маг — восстановление эйтра; числа в секции каждого класса). False — амулет даёт только способности.",
            true, 90);
        // Turning the switch off is picked up the same way: the next Refresh finds no bonus and
        // removes the effect.
        _enabled.SettingChanged += (_, __) => { _version++; };

        foreach (Bonus b in Bonuses)
        {
            // One section per class keeps the shared key names (WornSkill, WornEitr) apart for
            // each class.
            string section = "Abilities." + b.ClassId;
            b.Skill = ConfigCategories.BindConfig(config, section, "WornSkill", 10f,
                "EN: Levels added to " + SkillList(b, false) + " while this class's amulet is worn (with WornBonuses on). As with vanilla bonuses, the effect stops at 100: a skill already at 100 gains nothing. " +
                "RU: Сколько уровней прибавляется к навыку " + SkillList(b, true) + ", пока надет амулет этого класса (при включённом WornBonuses). Как и у ванильных прибавок, сила навыка не растёт выше 100: навыку на 100-м уровне прибавка ничего не даёт.",
                true, 90, new AcceptableValueRange<float>(0f, 100f));
            // The range 0..Max matches the clamp in ExtraValue.
            b.Extra = ConfigCategories.BindConfig(config, section, b.Key, b.Default,
                "EN: " + b.English + " Default " + b.Default + ". RU: " + b.Russian + " По умолчанию " + b.Default + ".",
                true, 91, new AcceptableValueRange<float>(0f, b.Max));
            b.Skill.SettingChanged += (_, __) => { _version++; };
            b.Extra.SettingChanged += (_, __) => { _version++; };
            // Only the crossbowman, archer, priest and necromancer rows have a per-level key.
            if (b.PerLevelKey != null)
            {
                // Per-level and extra values share a 0..50 range, while MainAt and SecondAt only
                // floor them at 0.
                b.PerLevel = ConfigCategories.BindConfig(config, section, b.PerLevelKey, b.PerLevelDefault,
                    "EN: " + b.PerLevelEnglish + " Default " + b.PerLevelDefault + ". RU: " + b.PerLevelRussian + " По умолчанию " + b.PerLevelDefault + ".",
                    true, 92, new AcceptableValueRange<float>(0f, 50f));
                b.PerLevel.SettingChanged += (_, __) => { _version++; };
            }
            if (b.Kind2 != Kind.None)
            {
                b.Extra2 = ConfigCategories.BindConfig(config, section, b.Key2, b.Default2,
                    "EN: " + b.English2 + " Default " + b.Default2 + ". RU: " + b.Russian2 + " По умолчанию " + b.Default2 + ".",
                    true, 93, new AcceptableValueRange<float>(0f, 50f));
                b.Extra2.SettingChanged += (_, __) => { _version++; };
            }
            // Reload, accuracy and eitr regeneration main values are passed to Shared.ForceOnce
            // with their table defaults. The other kinds are not.
            switch (b.Kind)
            {
                case Kind.Reload: Shared.ForceOnce(b.Extra, 10f, "2.0.51"); break;
                case Kind.Accuracy: Shared.ForceOnce(b.Extra, 10f, "2.0.51"); break;
                case Kind.EitrRegen: Shared.ForceOnce(b.Extra, 20f, "2.0.51"); break;
            }
            if (b.Kind == Kind.TamedBoost)
            {
                _tamedRadius = ConfigCategories.BindConfig(config, section, "WornTamedRadius", 30f,
                    "EN: Meters from the Beastmaster within which his own tamed and summoned beasts get WornTamedPerLevel. Default 30. " +
                    "RU: В скольких метрах от Повелителя его прирученные и призванные звери получают WornTamedPerLevel. По умолчанию 30.",
                    true, 92, new AcceptableValueRange<float>(1f, 200f));
                _tamedRadius.SettingChanged += (_, __) => { _version++; };
            }
            // Tank armor is bound only for the Health row. Its defaults of 30 and 20 match the
            // fallbacks in TankArmor and KindText, so the text shows the same numbers before
            // binding.
            if (b.Kind == Kind.Health)
            {
                _tankArmor = ConfigCategories.BindConfig(config, section, "WornArmor", 30f,
                    "EN: Armor the tank's amulet adds while worn, at level 1. Default 30. " +
                    "RU: Сколько брони добавляет амулет танка, пока надет, на 1-м уровне. По умолчанию 30.",
                    true, 92, new AcceptableValueRange<float>(0f, 500f));
                _tankArmorPerLevel = ConfigCategories.BindConfig(config, section, "WornArmorPerLevel", 20f,
                    "EN: Armor added for every amulet level above the first (level 3 = WornArmor + 2 x this). Default 20. " +
                    "RU: Сколько брони прибавляется за каждый уровень амулета выше первого (3-й уровень = WornArmor + 2 x это). По умолчанию 20.",
                    true, 93, new AcceptableValueRange<float>(0f, 200f));
                _tankArmor.SettingChanged += (_, __) => { _version++; };
                _tankArmorPerLevel.SettingChanged += (_, __) => { _version++; };
                Shared.ForceOnce(_tankArmor, 30f, "2.0.51b");
                Shared.ForceOnce(_tankArmorPerLevel, 20f, "2.0.51b");
            }
        }

        // Registers the localization rows below with the shared text table, so the $quaveto_worn_
        // tokens resolve in Describe and tooltips.
        Shared.AddTexts(Texts);
    }

    /// <summary>
    /// Each row is a token, then its English and Russian text. {0} is the value; {1} is the skill
    /// names, the armor per level or the radius.
    /// </summary>
    private static readonly (string, string, string)[] Texts = new[]
    {
        ("quaveto_worn_title", "While worn", "Пока надет"),
        ("quaveto_worn_skill", "+{0} to {1}", "+{0} к навыку «{1}»"),
        ("quaveto_worn_skills", "+{0} to {1}", "+{0} к навыкам {1}"),
        ("quaveto_worn_slash", "+{0}% slash damage", "+{0}% режущего урона"),
        ("quaveto_worn_reload", "crossbow reload {0}% shorter", "перезарядка арбалета на {0}% быстрее"),
        ("quaveto_worn_accuracy", "arrows {0}% more accurate and flatter", "стрелы на {0}% точнее и летят прямее"),
        ("quaveto_worn_stamina", "+{0} stamina", "+{0} к выносливости"),
        ("quaveto_worn_health", "+{0} health", "+{0} к здоровью"),
        ("quaveto_worn_armor", "+{0} armor (+{1} a level)", "+{0} к броне (+{1} за уровень)"),
        ("quaveto_worn_eitr", "+{0}% eitr regeneration", "+{0}% к восстановлению эйтра"),
        ("quaveto_worn_staminaregen", "+{0}% stamina regeneration", "+{0}% к восстановлению выносливости"),
        ("quaveto_worn_pierce", "+{0}% pierce damage", "+{0}% колющего урона"),
        ("quaveto_worn_spears", "+{0}% spear and atgeir damage", "+{0}% к урону копий и атгейров"),
        ("quaveto_worn_eitrmax", "+{0} eitr", "+{0} к эйтру"),
        ("quaveto_worn_tamed", "+{0}% health and damage of your tamed beasts within {1} m", "+{0}% к здоровью и урону ваших прирученных в {1} м"),
    };

    // "Swords and Bows" / "«Мечи» и «Луки»", for the settings hints.
    private static string SkillList(Bonus bonus, bool russian)
    {
        // Builds the skill names for config hints only, so the spearman gets "Spears and
        // Polearms". A skill type without a case falls back to its enum name.
        var names = new List<string>();
        foreach (Skills.SkillType s in bonus.Skills)
        {
            switch (s)
            {
                case Skills.SkillType.Swords: names.Add(russian ? "«Мечи»" : "Swords"); break;
                case Skills.SkillType.Crossbows: names.Add(russian ? "«Арбалеты»" : "Crossbows"); break;
                case Skills.SkillType.Bows: names.Add(russian ? "«Луки»" : "Bows"); break;
                case Skills.SkillType.Spears: names.Add(russian ? "«Копья»" : "Spears"); break;
                case Skills.SkillType.Polearms: names.Add(russian ? "«Древковое оружие»" : "Polearms"); break;
                case Skills.SkillType.Blocking: names.Add(russian ? "«Блок»" : "Blocking"); break;
                case Skills.SkillType.ElementalMagic: names.Add(russian ? "«Магия стихий»" : "Elemental magic"); break;
                case Skills.SkillType.BloodMagic: names.Add(russian ? "«Магия крови»" : "Blood magic"); break;
                case Skills.SkillType.Clubs: names.Add(russian ? "«Дубины»" : "Clubs"); break;
                case Skills.SkillType.Knives: names.Add(russian ? "«Ножи»" : "Knives"); break;
                default: names.Add(s.ToString()); break;
            }
        }
        return string.Join(russian ? " и " : " and ", names.ToArray());
    }

    // The bonus for a class; none while the class's talents are on.
    private static Bonus Of(AbilityClass c)
    {
        // Returns null while ClassTalents reports the class's talents on, so Refresh removes the
        // worn effect and Describe shows nothing for that class.
        if (c == null || ClassTalents.IsOn(c)) { return null; }
        // Caches the class in the row, which Configure needs for the effect's name and icons.
        foreach (Bonus b in Bonuses) { if (b.ClassId == c.Id) { b.Class = c; return b; } }
        return null;
    }

    // Lines for the class's description in the Abilities tab; empty when nothing applies.
    internal static string Describe(AbilityClass c, int quality)
    {
        // Worn bonuses off, no class, talents on or an unknown class id all give the empty string.
        Bonus b = On ? Of(c) : null;
        if (b == null) { return ""; }
        var parts = new List<string>();
        // The skill line appears only when WornSkill is above 0. Names are localized as "$skill_"
        // plus the lower-case enum name, e.g. "$skill_elementalmagic", and the plural token is
        // used for two skills.
        if (b.SkillValue > 0f)
        {
            var names = new List<string>();
            foreach (Skills.SkillType s in b.Skills) { names.Add(Abilities.Localize("$skill_" + s.ToString().ToLowerInvariant())); }
            parts.Add(Abilities.Format(names.Count > 1 ? "$quaveto_worn_skills" : "$quaveto_worn_skill", Mathf.RoundToInt(b.SkillValue), string.Join(", ", names.ToArray())));
        }
        // KindText drops zero values. The priest's defaults (WornEitr 0, per level 0) give no eitr
        // line, so that class shows only its skill line.
        string main = KindText(b.Kind, b.MainAt(quality), quality);
        if (main.Length > 0) { parts.Add(main); }
        string extra = KindText(b.Kind2, b.SecondAt(quality), quality);
        if (extra.Length > 0) { parts.Add(extra); }
        // Swordsman at quality 1 with defaults gives the title, then "+10 to Swords, +10% slash
        // damage, +5% stamina regeneration".
        return parts.Count > 0 ? Abilities.Localize("$quaveto_worn_title") + ": " + string.Join(", ", parts.ToArray()) : "";
    }

    /// <summary>
    /// Returns "" for zero or negative values and for Kind.None, so callers can skip empty lines by
    /// checking Length.
    /// </summary>
    private static string KindText(Kind kind, float value, int quality)
    {
        if (value <= 0f || kind == Kind.None) { return ""; }
        // All branches share one formatted value; only the beastmaster and tank lines add a second
        // number.
        string v = Num(value);
        switch (kind)
        {
            case Kind.Slash: return Abilities.Format("$quaveto_worn_slash", v);
            case Kind.Reload: return Abilities.Format("$quaveto_worn_reload", v);
            case Kind.Accuracy: return Abilities.Format("$quaveto_worn_accuracy", v);
            case Kind.Stamina: return Abilities.Format("$quaveto_worn_stamina", v);
            case Kind.EitrRegen: return Abilities.Format("$quaveto_worn_eitr", v);
            case Kind.StaminaRegen: return Abilities.Format("$quaveto_worn_staminaregen", v);
            case Kind.Pierce: return Abilities.Format("$quaveto_worn_pierce", v);
            case Kind.WeaponDamage: return Abilities.Format("$quaveto_worn_spears", v);
            case Kind.Eitr: return Abilities.Format("$quaveto_worn_eitrmax", v);
            // The radius goes in as {1}, e.g. "+40% health and damage of your tamed beasts within
            // 30 m" at quality 8.
            case Kind.TamedBoost: return Abilities.Format("$quaveto_worn_tamed", v, Num(TamedRadius));
            default: // Health: the tank's amulet adds armor on top of the flat health.
                string health = Abilities.Format("$quaveto_worn_health", v);
                // Tank at quality 3 with defaults: 30 + 20 x 2 = 70, giving "+50 health, +70 armor
                // (+20 a level)".
                float armor = TankArmor(quality);
                // When the armor works out to 0, only the health part is shown.
                return armor > 0f ? health + ", " + Abilities.Format("$quaveto_worn_armor", Num(armor), Num(Mathf.Max(0f, _tankArmorPerLevel?.Value ?? 20f))) : health;
        }
    }

    /// <summary>
    /// At most one decimal, with the invariant culture so the separator is always a dot: 40 becomes
    /// "40" and 12.25 becomes "12.3".
    /// </summary>
    private static string Num(float value) { return value.ToString("0.#", CultureInfo.InvariantCulture); }

    // Applies, replaces or removes the worn bonus effect on the local player. It runs twice a second from the
    // local player's update and does nothing when nothing changed.
    internal static void Refresh(Player player)
    {
        // The shared _active state describes a single player, so other players' updates are
        // ignored.
        if (player == null || player != Player.m_localPlayer) { return; }
        SEMan seman = player.GetSEMan();
        if (seman == null) { return; }                       // player still loading
        Bonus bonus = null;
        int quality = 0;
        // With worn bonuses or abilities off, bonus stays null and the pass below removes any
        // effect already applied.
        if (On && Abilities.Enabled)
        {
            ItemDrop.ItemData amulet;
            // Quality is 0 when Equipped returns no item. Configure and MainAt treat 0 like level
            // 1.
            bonus = Of(Abilities.Equipped(player, out amulet));
            quality = amulet != null ? amulet.m_quality : 0;
        }
        // Nothing changed and the effect is still on: nothing to do.
        bool unchanged = bonus == _active && player == _activePlayer && quality == _activeQuality && _activeVersion == _version;
        // Even when nothing changed, a missing effect (removed by something else) falls through
        // and is added again.
        if (unchanged && (bonus == null || seman.HaveStatusEffect(bonus.Hash)))
        {
            return;
        }
        // Remove everything we may have applied (class switch, quality change, setting changed), then re-apply.
        foreach (Bonus b in Bonuses)
        {
            // The Effect check comes first because Hash is only set once Effect exists. The
            // current class's effect survives only when nothing changed; otherwise it is removed
            // so the rebuilt one replaces it.
            if (b.Effect != null && seman.HaveStatusEffect(b.Hash) && (b != bonus || !unchanged))
            {
                seman.RemoveStatusEffect(b.Hash, true);
            }
        }
        if (bonus != null)
        {
            // Configure rewrites the shared SE_Stats instance before it is added, so the new
            // quality and settings take effect.
            Configure(bonus, quality);
            seman.AddStatusEffect(bonus.Effect, true);
        }
        // These fields are recorded even when bonus is null, so the next tick counts as unchanged
        // and returns early.
        _active = bonus;
        _activePlayer = player;
        _activeQuality = quality;
        _activeVersion = _version;
    }

    /// <summary>
    /// Creates the class's SE_Stats on first use, then sets every field from the row at the given
    /// quality. Every call sets each bonus field, so values from an earlier quality don't linger.
    /// </summary>
    private static void Configure(Bonus bonus, int quality)
    {
        if (bonus.Effect == null)
        {
            bonus.Effect = ScriptableObject.CreateInstance<SE_Stats>();
            bonus.Effect.name = "SE_QUAVETO_Worn" + bonus.ClassId;
            // The name is fixed per class, so the hash stays the same across rebuilds and Refresh
            // can find and remove the old effect.
            bonus.Hash = bonus.Effect.NameHash();
        }
        SE_Stats se = bonus.Effect;
        se.m_name = bonus.Class != null ? bonus.Class.NameToken : "";
        Sprite[] icons = bonus.Class?.Icons;
        // The icon matches the amulet level: quality 0 uses icons[0], and quality 9 with 8 icons
        // uses the last one.
        se.m_icon = icons != null && icons.Length > 0 ? icons[Mathf.Clamp(quality, 1, icons.Length) - 1] : null;
        // A ttl of 0 means no expiry, so the effect lasts until Refresh removes it.
        se.m_ttl = 0f;
        // Skill bonus, up to two skills; 0 levels => no skill set.
        float skillValue = bonus.SkillValue;
        // WornSkill 0 clears both skill slots. The second slot is filled only for two-skill
        // classes such as the mage or spearman.
        se.m_skillLevel = skillValue > 0f ? bonus.Skills[0] : Skills.SkillType.None;
        se.m_skillLevelModifier = skillValue;
        se.m_skillLevel2 = skillValue > 0f && bonus.Skills.Length > 1 ? bonus.Skills[1] : Skills.SkillType.None;
        se.m_skillLevelModifier2 = skillValue;
        // Simple multipliers.
        var slash = bonus.At(Kind.Slash, quality) / 100f;
        var pierce = bonus.At(Kind.Pierce, quality) / 100f;
        // A new DamageTypes each time, so slash and pierce from an earlier configuration are
        // replaced.
        se.m_percentigeDamageModifiers = new HitData.DamageTypes { m_slash = slash, m_pierce = pierce };
        // Mage with default 20 gives 1.2; every other class gets 1.
        se.m_eitrRegenMultiplier = 1f + bonus.At(Kind.EitrRegen, quality) / 100f;
        se.m_staminaRegenMultiplier = 1f + bonus.At(Kind.StaminaRegen, quality) / 100f;
        float weaponDamage = bonus.At(Kind.WeaponDamage, quality);
        // Spearman at quality 8: 16% gives m_damageModifier 1.16 on Spears attacks. PolearmPatch
        // applies the same factor to Polearms.
        se.m_modifyAttackSkill = weaponDamage > 0f ? Skills.SkillType.Spears : Skills.SkillType.None;
        se.m_damageModifier = 1f + weaponDamage / 100f;
        // Tank: armor that grows with the amulet's quality.
        se.m_addArmor = bonus.Kind == Kind.Health ? TankArmor(quality) : 0f;
        // Tooltip lines for the bonuses the status effect's own fields don't show.
        var extras = new List<string>();
        // Builds tooltip lines from the main and extra kinds. Kind.None goes through to KindText,
        // which returns "" and is skipped.
        foreach (Kind extraKind in new[] { bonus.Kind, bonus.Kind2 })
        {
            // The tooltip's health line uses the flat value only, unlike KindText, which also
            // appends armor.
            if (extraKind == Kind.Health) { extras.Add(Abilities.Format("$quaveto_worn_health", Num(bonus.ExtraValue))); continue; }
            if (extraKind == Kind.Slash || extraKind == Kind.Pierce || extraKind == Kind.EitrRegen || extraKind == Kind.StaminaRegen) { continue; }
            string line = KindText(extraKind, bonus.At(extraKind, quality), quality);
            if (line.Length > 0) { extras.Add(line); }
        }
        // An empty list leaves an empty tooltip.
        se.m_tooltip = string.Join("\n", extras.ToArray());   // shown in the status effects panel
    }

    // Meters within which the beastmaster's amulet boosts his own beasts.
    internal static float TamedRadius { get { return Mathf.Clamp(_tamedRadius?.Value ?? 30f, 1f, 200f); } }

    // The beastmaster amulet's boost in percent while this player wears it; 0 otherwise.
    internal static float TamedBoost(Player player)
    {
        // Reads the player's equipment directly rather than the _active state, so it works for any
        // player passed in and needs no status effect.
        if (!On || !Abilities.Enabled || player == null) { return 0f; }
        ItemDrop.ItemData item;
        AbilityClass c = Abilities.Equipped(player, out item);
        // Only the beastmaster row has Kind.TamedBoost, so every other class gives 0.
        Bonus b = c != null ? Array.Find(Bonuses, x => x.ClassId == c.Id && x.Kind == Kind.TamedBoost) : null;
        // Quality 8 with default 5 gives 40 (percent); the caller applies it.
        return b == null || item == null ? 0f : b.MainAt(item.m_quality);
    }

    // The flat armor the tank's amulet adds while worn: WornArmor at level 1, WornArmorPerLevel for every step above.
    internal static float TankArmor(int quality)
    { return Mathf.Max(0f, _tankArmor?.Value ?? 30f) + Mathf.Max(0f, _tankArmorPerLevel?.Value ?? 20f) * Mathf.Max(0, quality - 1); }

    // The bonus of the given kind while this character, the local player, wears the class's amulet with its
    // effect on, at the quality applied last; 0 otherwise.
    private static float Value(Character character, Kind kind)
    {
        // Serves only the local player that has the effect and only kinds in its class's slots.
        // Remote characters, NPCs and a null character get 0.
        Bonus bonus = _active;
        if (bonus == null || (bonus.Kind != kind && bonus.Kind2 != kind) || character == null || character != _activePlayer || character != Player.m_localPlayer)
        {
            return 0f;
        }
        SEMan seman = character.GetSEMan();
        // Necromancer at quality 7: 20 + 10 x 6 = 80 eitr. If the effect has gone, the result is 0
        // until Refresh puts it back.
        return seman != null && seman.HaveStatusEffect(bonus.Hash) ? bonus.At(kind, _activeQuality) : 0f;
    }

    // Percent less arrow spread and drop: the archer amulet's bonus plus the archer talents', capped at 90.
    private static float Accuracy(Character character)
    {
        // Archer amulet at quality 8 (31) plus the talent percent, with the sum capped at 90, so
        // bow spread and drop keep at least a tenth of their base.
        return Mathf.Min(90f, Value(character, Kind.Accuracy) + ArcherTalents.AccuracyPercent(character));
    }

    // Checks the worn amulet twice a second on the local player.
    [HarmonyPatch(typeof(Player), "Update")]
    private static class TickPatch
    {
        /// <summary>
        /// Runs after every Player.Update but calls Refresh at most every 0.5 s of game time, and
        /// only for the local player.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < _nextCheck) { return; }
            _nextCheck = Time.time + 0.5f;
            Refresh(__instance);
        }
    }

    // Less spread for bow shots.
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    private static class SpreadPatch
    {
        // Scales the attack's spread for this burst; the finalizer puts the old values back.
        private static void Prefix(Attack __instance, out (bool changed, float accuracy, float accuracyMin) __state)
        {
            // Starting with changed false makes the Finalizer do nothing on every early return.
            __state = default;
            Humanoid user = AttackCharacter != null ? AttackCharacter(__instance) : null;
            ItemDrop.ItemData weapon = AttackWeapon != null ? AttackWeapon(__instance) : null;
            // Bows only. A null user still reaches Accuracy, where Value returns 0.
            if (weapon?.m_shared == null || weapon.m_shared.m_skillType != Skills.SkillType.Bows)
            {
                return;
            }
            float accuracy = Accuracy(user);
            if (accuracy <= 0f) { return; }                  // no bonus: leave them
            // 31% accuracy gives a factor of 0.69, and 100% or more gives 0.
            float factor = Mathf.Max(0f, 1f - accuracy / 100f);
            float ammoAccuracy = 0f, ammoAccuracyMin = 0f;
            ItemDrop.ItemData ammo = AttackAmmo != null ? AttackAmmo(__instance) : null;
            // Ammo without an attack projectile contributes nothing, and the weapon's values are
            // scaled on their own.
            if (ammo?.m_shared?.m_attack != null && ammo.m_shared.m_attack.m_attackProjectile != null)
            {
                // The ammo's accuracy is added to the weapon's, so scale the sum and take the ammo's part off again.
                ammoAccuracy = ammo.m_shared.m_attack.m_projectileAccuracy;
                ammoAccuracyMin = ammo.m_shared.m_attack.m_projectileAccuracyMin;
            }
            // The originals are saved before the fields are overwritten, since the fields belong
            // to the Attack and would otherwise stay scaled.
            __state = (true, __instance.m_projectileAccuracy, __instance.m_projectileAccuracyMin);
            // Weapon 10 and ammo 2 at factor 0.69: (10 + 2) x 0.69 - 2 = 6.28, so the combined
            // spread is 8.28 = 12 x 0.69.
            __instance.m_projectileAccuracy = (__state.accuracy + ammoAccuracy) * factor - ammoAccuracy;
            __instance.m_projectileAccuracyMin = (__state.accuracyMin + ammoAccuracyMin) * factor - ammoAccuracyMin;
        }

        /// <summary>
        /// A Harmony finalizer runs even if FireProjectileBurst throws, so the Attack always gets
        /// its unscaled spread back.
        /// </summary>
        private static void Finalizer(Attack __instance, (bool changed, float accuracy, float accuracyMin) __state)
        {
            if (__state.changed)
            {
                __instance.m_projectileAccuracy = __state.accuracy;
                __instance.m_projectileAccuracyMin = __state.accuracyMin;
            }
        }
    }

    // Arrows from bows drop slower.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class DropPatch
    {
        /// <summary>
        /// The owner may be any character; Value gives 0 for anyone but the local player with the
        /// effect, and those arrows keep normal gravity.
        /// </summary>
        private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_shared.m_skillType != Skills.SkillType.Bows)   // bows only
            {
                return;
            }
            float accuracy = Accuracy(owner);
            // Scales only this projectile's gravity after Setup: 31% leaves 0.69 of it.
            if (accuracy > 0f) { __instance.m_gravity *= Mathf.Max(0f, 1f - accuracy / 100f); }
        }
    }

    // Maximum health, stamina and eitr while the effect is on.
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    private static class MaxValuesPatch
    {
        /// <summary>
        /// Adds flat amounts to the food totals. Only the tank's health, the spearman's stamina and
        /// the priest's or necromancer's eitr are non-zero; Value returns 0 for the rest.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            hp += Value(__instance, Kind.Health);
            stamina += Value(__instance, Kind.Stamina);
            eitr += Value(__instance, Kind.Eitr);
        }
    }

    // Extra spear and atgeir damage while the spearman's amulet is worn: the effect sets m_modifyAttackSkill
    // to Spears, which the game applies to spear attacks, and this scales atgeir (polearm) attacks the same way.
    [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyAttack))]
    private static class PolearmPatch
    {
        private static void Postfix(SE_Stats __instance, Skills.SkillType skill, ref HitData hitData)
        {
            // Applies only to the worn effect itself, matched by hash, and only for the spearman
            // row. A Spears-modifying effect from elsewhere doesn't touch polearm hits.
            if (skill == Skills.SkillType.Polearms && __instance.m_modifyAttackSkill == Skills.SkillType.Spears && _active != null && _active.Kind2 == Kind.WeaponDamage && __instance.NameHash() == _active.Hash)
            {
                // The same multiplier the effect uses for spears, e.g. 1.16 at quality 8.
                hitData.m_damage.Modify(__instance.m_damageModifier);
            }
        }
    }

    // Shorter reload for every crossbow that needs reloading while the crossbowman's amulet is worn.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
    private static class ReloadPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // Only crossbows that require a reload; other weapons and items without shared data
            // keep their time.
            if (__instance?.m_shared == null || __instance.m_shared.m_skillType != Skills.SkillType.Crossbows || !__instance.m_shared.m_attack.m_requiresReload)
            {
                return;
            }
            // The reduction always comes from the local player's active bonus, whichever item is
            // being asked about.
            float reduction = Value(Player.m_localPlayer, Kind.Reload);
            // Floored at 0.1 of the time. With 31%, a 4 s reload becomes 4 x 0.69 = 2.76 s.
            if (reduction > 0f) { __result *= Mathf.Max(0.1f, 1f - reduction / 100f); }
        }
    }
}
}

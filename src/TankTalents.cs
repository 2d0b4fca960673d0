/*
 * Builds and runs the tank's talent tree. Build assembles ability nodes and rune nodes whose
 * descriptions read numbers from the config entries that Bind creates. Configure fills a stats
 * effect with the rank-based block, stagger and skill modifiers. Harmony patches on Player,
 * Humanoid and Character add armor, health, block reactions, hit bonuses and Last Stand; each is
 * limited to the local player or the local player's hits, and most also require the Tank tree to
 * be active. Static fields carry state between the patches: Blocked sets _retaliateUntil and
 * HitPatch consumes it, HitPatch sets the Shatter bit and TakePatch clears it, and LastStandPatch
 * keeps _guardUntil and _lastStandReady. Register must run before Granite charges or the Last
 * Stand icon can appear, because both are skipped while their effect is null.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

/// <summary>Tank talents: the Stone / Thunder tree.
/// All of it works only while the tank's tree is the active one.</summary>
internal static class TankTalents
{
    /// <summary>
    /// Every entry bound in Bind, the two hand-bound ones included, is stored under this config
    /// section.
    /// </summary>
    private const string Section = "Talents.Tank";
    // A flag on the hit, not a tool tier: hit.m_toolTier is the carried weapon's tier,
    // so the flag is cleared again before the damage is taken.
    private const short ShatterMark = 1 << 9;
    /// <summary>
    /// These stay null until Bind runs. Every reader goes through Per or a `?.Value ?? fallback`,
    /// so until then the fallback given at each call site is used.
    /// </summary>
    private static ConfigEntry<float> _tauntHeal, _tauntHealSeconds, _tauntHealInterval;
    private static ConfigEntry<float> _stoneSkin, _stoneSkinArmor, _stoneSkinCap;
    private static ConfigEntry<float> _firmStance, _lastStandSeconds, _lastStandCooldown;
    private static ConfigEntry<string> _granite;
    private static ConfigEntry<int> _graniteStacks;
    private static ConfigEntry<float> _graniteSeconds, _steadfast;
    private static ConfigEntry<float> _crushing, _crushingLightning, _thorsWrath;
    private static ConfigEntry<float> _magni;
    private static ConfigEntry<float> _sparks, _retaliation, _retaliationSeconds;
    private static ConfigEntry<float> _shatter, _bulwarkChance;
    private static ConfigEntry<float> _fury, _shieldMaster;
    /// <summary>
    /// Both are created once in Register. Blocked and LastStandPatch check them for null and skip
    /// their status effect until then.
    /// </summary>
    private static TalentStackEffect _graniteEffect;
    private static SE_Stats _lastStandEffect;
    /// <summary>
    /// Time.time after which Last Stand may save again. It starts at 0, so the first deadly blow in
    /// a session qualifies.
    /// </summary>
    private static float _lastStandReady;
    /// <summary>
    /// End of Last Stand's damage-free window. LastStandPatch zeroes every hit on the local player
    /// before this time.
    /// </summary>
    private static float _guardUntil;
    /// <summary>
    /// Deadline for the Retaliation bonus. Blocked sets it and the first qualifying hit in HitPatch
    /// resets it to 0, so one block buffs at most one hit.
    /// </summary>
    private static float _retaliateUntil;

    /// <summary>
    /// The language is checked each time a description runs, not once when the tree is built.
    /// </summary>
    private static string L(string en, string ru) => Shared.IsRussian() ? ru : en;
    private static string N(float value) => Levels.Num(value);

    // The tree is the abilities plus talents around them: Taunt and
    // Unbreakable Wall bracket the left (Stone), Shield Bash and Thunder Wall the right (Thunder).
    internal static TalentTree Build(AbilityClass c, Ability taunt, Ability bash, Ability mirror,
        Ability ram, Ability cry, Ability thrown, Ability unbreakable, Ability thunderWall)
    {
        // ExtraAdrenaline multiplies the per-rank value by the DefendersFury rank. With the
        // default of 1 and rank 2, that is 2 extra adrenaline a second.
        var tree = new TalentTree
        {
            Class = c,
            LeftEn = "Stone", LeftRu = "Твердь",
            RightEn = "Thunder", RightRu = "Гром",
            LeftColor = new Color32(159, 182, 208, 255),
            RightColor = new Color32(196, 166, 242, 255),
            Configure = Configure,
            ExtraAdrenaline = () => Per(_fury, 1f) * ClassTalents.RankOf("DefendersFury"),
        };

        // --- left, Stone ---
        tree.Nodes.Add(Act("L0", "Taunt", taunt, TalentKind.Ability,
            r =>
            {
                // The numbers come already clamped from TauntHeal. With defaults, 30% over 12 s
                // every 3 s is four heals of 7.5% each.
                TauntHeal(out var percent, out var seconds, out var interval);
                return L("Enemies around attack only the tank. Over " + N(seconds)
                    + " s the tank heals " + N(percent) + "% of max health, in equal parts every " + N(interval) + " s, the same at"
                    + " every amulet level; the healing of a new Taunt comes on top of the last one's, so frequent"
                    + " Taunts can heal to full. No charges.",
                    "Враги вокруг атакуют только танка. За " + N(seconds) + " с танк восстанавливает " + N(percent) + "% максимального здоровья,"
                    + " поровну раз в " + N(interval) + " с, одинаково на любом уровне амулета; лечение новой Провокации идёт"
                    + " вдобавок к прежнему, так что частыми Провокациями можно вылечиться полностью. Зарядов нет.");
            }));
        // The text uses the same formula as ArmorPatch. At rank 4 with defaults it shows +100 flat
        // armor capped at 50% of gear armor, plus 20%. With 60 gear armor the flat part stops at
        // 30.
        tree.Nodes.Add(Rune("L1", "StoneSkin", 'ᛒ', 4, "Stone Skin", "Каменная кожа",
            r => L("+" + N(Per(_stoneSkinArmor, 25f) * r) + " armor, but no more than " + N(StoneSkinCap)
                + "% of the armor of the worn helmet, chest, legs and cape; and +" + N(Per(_stoneSkin, 5f) * r)
                + "% of that armor.",
                "+" + N(Per(_stoneSkinArmor, 25f) * r) + " брони, но не больше " + N(StoneSkinCap)
                + "% брони надетых шлема, нагрудника, поножей и плаща; и ещё +" + N(Per(_stoneSkin, 5f) * r)
                + "% этой брони.")));
        // The text shows the uncapped percent, while Configure limits the stamina reduction to
        // 90%.
        tree.Nodes.Add(Rune("L2", "FirmStance", 'ᛏ', 2, "Firm Stance", "Крепкая стойка",
            r => L("Blocking costs " + N(Per(_firmStance, 10f) * r) + "% less stamina.",
                "Блок стоит на " + N(Per(_firmStance, 10f) * r) + "% меньше выносливости.")));
        // Ability nodes ignore the rank argument and show the ability's own localized summary.
        tree.Nodes.Add(Act("L3", "MirrorShield", mirror, TalentKind.Ability, r => Abilities.Localize(mirror.Summary)));
        // Seconds and cooldown come from the clamped properties, so the text shows the values
        // LastStandPatch uses.
        tree.Nodes.Add(Rune("L4", "LastStand", 'ᛞ', 1, "Last Stand", "Последний рубеж",
            r => L("A deadly blow leaves 1 health and " + N(LastStandSeconds)
                + " s without damage; no more than once every " + N(LastStandCooldown) + " s.",
                "Смертельный удар оставляет 1 здоровья и даёт " + N(LastStandSeconds)
                + " с без урона; не чаще раза в " + N(LastStandCooldown) + " с.")));
        // GraniteArmor(r) is the Meadows value for one charge. Blocked multiplies it by the stack
        // count and ClassTalents.ArmorScale. The duration shown does not depend on rank.
        tree.Nodes.Add(Rune("L5", "Granite", 'ᛇ', 2, "Granite", "Гранит",
            r => L($"Every block gives a charge of +{N(GraniteArmor(r))} armor (more in later biomes and with"
                + $" upgraded gear, like the armor itself), up to {GraniteStacks} charges. It lasts"
                + $" {N(Per(_graniteSeconds, 10f))} s, a new block renews the time.",
                $"Каждый блок даёт заряд +{N(GraniteArmor(r))} брони (в дальних биомах и с улучшенными вещами"
                + $" больше, как сама броня), до {GraniteStacks} зарядов. Держится {N(Per(_graniteSeconds, 10f))} с,"
                + $" новый блок обновляет время.")));
        // One rank only. The percent is SteadfastPercent, clamped to 0–90, the same value
        // Configure turns into the stagger modifier.
        tree.Nodes.Add(Rune("L6", "Steadfast", 'ᛉ', 1, "Steadfast", "Неколебимость",
            r => L("Stagger builds up on the tank " + N(SteadfastPercent) + "% slower: he is harder to knock"
                + " down and to break through his block.",
                "Оглушение копится на танке на " + N(SteadfastPercent)
                + "% медленнее: его труднее сбить с ног и пробить блок.")));
        tree.Nodes.Add(Act("L7", "UnbreakableWall", unbreakable, TalentKind.Ult, r => Abilities.Localize(unbreakable.Summary)));

        // --- right, Thunder ---
        tree.Nodes.Add(Act("R0", "ShieldBash", bash, TalentKind.Ability,
            r => L("A crushing overhead blow with the weapon in the right hand: "
                + Pct(_crushing, 1.5f) + "% of a hit + " + Pct(_crushingLightning, 0.5f)
                + "% as lightning. It staggers and throws back.",
                "Сокрушительный удар сверху оружием в правой руке: " + Pct(_crushing, 1.5f)
                + "% удара + " + Pct(_crushingLightning, 0.5f) + "% молнией. Оглушает и отбрасывает.")));
        // This rank feeds ThorsGrowth, which scales both CrushingShare and CrushingLightning.
        tree.Nodes.Add(Rune("R1", "ThorsWrath", 'ᚦ', 3, "Thor's Wrath", "Гнев Тора",
            r => L("+" + N(Per(_thorsWrath, 5f) * r) + "% Crushing Blow damage.",
                "+" + N(Per(_thorsWrath, 5f) * r) + "% урона Оглушающего удара.")));
        // HealthPatch adds this amount to the local player's total food health.
        tree.Nodes.Add(Rune("R2", "MagniMight", 'ᚢ', 3, "Might of Magni", "Сила Магни",
            r => L("+" + N(Per(_magni, 25f) * r) + " health.", "+" + N(Per(_magni, 25f) * r) + " здоровья.")));
        tree.Nodes.Add(Act("R3", "ThunderRam", ram, TalentKind.Ability, r => Abilities.Localize(ram.Summary)));
        // Blocked turns this percent of the blocked damage into a zap on living non-player
        // attackers.
        tree.Nodes.Add(Rune("R4", "SparkingShield", 'ᛋ', 2, "Sparking Shield", "Искрящий щит",
            r => L("A block strikes the attacker with lightning: " + N(Per(_sparks, 10f) * r)
                + "% of the blocked damage.",
                "Блок бьёт атакующего молнией: " + N(Per(_sparks, 10f) * r) + "% заблокированного урона.")));
        // Only the bonus grows with rank. The waiting window is the same at every rank.
        tree.Nodes.Add(Rune("R5", "Retaliation", 'ᛊ', 2, "Retaliation", "Ответный удар",
            r => L("After a block the next hit within " + N(Per(_retaliationSeconds, 3f))
                + " s deals +" + N(Per(_retaliation, 15f) * r) + "% damage.",
                "После блока следующий удар в течение " + N(Per(_retaliationSeconds, 3f))
                + " с наносит +" + N(Per(_retaliation, 15f) * r) + "% урона.")));
        // One rank, and the percent is not multiplied by r, matching the flat modifier in
        // TakePatch.
        tree.Nodes.Add(Rune("R6", "Shatter", 'ᛜ', 1, "Shatter", "Сокрушение",
            r => L("+" + N(Per(_shatter, 10f)) + "% damage to staggered and knocked back enemies.",
                "+" + N(Per(_shatter, 10f)) + "% урона по оглушённым и отброшенным врагам.")));
        tree.Nodes.Add(Act("R7", "ThunderWall", thunderWall, TalentKind.Ult, r => Abilities.Localize(thunderWall.Summary)));

        // --- center ---
        var bulwark = Rune("C0", "Bulwark", 'ᛝ', 3, "Bulwark", "Твердыня",
            r =>
            {
                // Bulwark.Instance may be null. The fallbacks here are the numbers shown in that
                // case.
                var passive = Bulwark.Instance;
                var heal = N(passive?.HealPercent ?? 5f);
                var armor = N(passive?.Armor ?? 30f);
                var armorSeconds = N(passive?.ArmorSeconds ?? 6f);
                var rest = N(passive?.RestSeconds ?? 10f);
                return L("Class passive: a hit or a block has a " + N(Per(_bulwarkChance, 5f) * r)
                    + "% chance to heal " + heal + "% of health and give +"
                    + armor + " armor for " + armorSeconds
                    + " s (more in later biomes, like the armor), then it rests " + rest + " s.",
                    "Пассивка класса: удар или блок с шансом " + N(Per(_bulwarkChance, 5f) * r)
                    + "% лечит " + heal + "% здоровья и даёт +"
                    + armor + " брони на " + armorSeconds
                    + " с (в дальних биомах больше, как броня), потом отдых " + rest + " с.");
            });
        // Only the Bulwark node is marked as the class passive in this tree.
        bulwark.ClassPassive = true;
        tree.Nodes.Add(bulwark);
        // This is built directly rather than through Rune because it also sets After, chaining C0,
        // C1 and C2.
        tree.Nodes.Add(new TalentNode { Id = "C1", Key = "DefendersFury", Kind = TalentKind.Rune, Rune = 'ᛖ', Max = 2,
            NameEn = "Defender's Fury", NameRu = "Ярость защитника", After = "C0",
            Describe = r => L("+" + N(Per(_fury, 1f) * r) + " adrenaline a second on top of the amulet's.",
                "+" + N(Per(_fury, 1f) * r) + " ед. адреналина в секунду сверх амулета.") });
        tree.Nodes.Add(new TalentNode { Id = "C2", Key = "ShieldMaster", Kind = TalentKind.Rune, Rune = 'ᛟ', Max = 5,
            NameEn = "Shield Master", NameRu = "Мастер щита", After = "C1",
            Describe = r => L("+" + N(Per(_shieldMaster, 2f) * r) + " to the Blocking skill.",
                "+" + N(Per(_shieldMaster, 2f) * r) + " к навыку «Блок».") });
        tree.Nodes.Add(Act("C3", "BattleCry", cry, TalentKind.Ability, r => Abilities.Localize(cry.Summary)));
        tree.Nodes.Add(Act("C5", "ThrownShield", thrown, TalentKind.Ability, r => Abilities.Localize(thrown.Summary)));
        return tree;
    }

    /// <summary>
    /// Ability nodes always have one rank and no rune glyph or own name.
    /// </summary>
    private static TalentNode Act(string id, string key, Ability ability, TalentKind kind, Func<int, string> describe)
    {
        return new TalentNode { Id = id, Key = key, Ability = ability, Kind = kind, Max = 1, Describe = describe };
    }

    /// <summary>
    /// Rune nodes take their glyph, rank limit and both display names from the caller.
    /// </summary>
    private static TalentNode Rune(string id, string key, char rune, int max, string en, string ru,
        Func<int, string> describe)
    {
        return new TalentNode { Id = id, Key = key, Kind = TalentKind.Rune, Rune = rune, Max = max,
            NameEn = en, NameRu = ru, Describe = describe };
    }

    /// <summary>
    /// Per returns the entry's value, or the fallback while it is unbound, floored at 0 so a
    /// negative value cannot invert a bonus.
    /// </summary>
    private static float Per(ConfigEntry<float> entry, float fallback) => Mathf.Max(0f, entry?.Value ?? fallback);
    /// <summary>
    /// Same as Per but scaled to a percent: a share of 0.5 becomes 50.
    /// </summary>
    private static string Pct(ConfigEntry<float> share, float fallback) => N(Mathf.Max(0f, share?.Value ?? fallback) * 100f);

    /// <summary>
    /// F binds a float whose allowed range runs from 0 to the given max, and gives each entry the
    /// next order number. The two hand-bound entries below take numbers from the same counter.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        var order = 1; // oldest on top
        ConfigEntry<float> F(string key, float value, string en, string ru, float max)
            => config.BindConfig(Section, key, value, "EN: " + en + " RU: " + ru, true, order++, new AcceptableValueRange<float>(0f, max));
        _tauntHeal = F("TauntHealPercent", 30f, "Taunt with talents: percent of max health the tank heals over TauntHealSeconds,"
            + " the same at every amulet level ([Abilities.Tank] TauntHeal and TauntHealPerLevel do not count). A new Taunt's healing comes on top of the last one's.",
            "Провокация с талантами: сколько процентов максимального здоровья танк лечит за TauntHealSeconds, одинаково на любом уровне"
            + " амулета ([Abilities.Tank] TauntHeal и TauntHealPerLevel не действуют). Лечение новой Провокации идёт вдобавок к прежнему.", 100f);
        _tauntHealSeconds = F("TauntHealSeconds", 12f,
            "Taunt with talents: seconds the healing lasts.", "Провокация с талантами: сколько секунд идёт лечение.", 60f);
        _tauntHealInterval = F("TauntHealInterval", 3f,
            "Taunt with talents: seconds between two heals (3 over 12 s heals 4 times in equal parts).",
            "Провокация с талантами: через сколько секунд повторяется лечение (3 за 12 с — 4 раза поровну).", 30f);
        _stoneSkinArmor = F("StoneSkinArmor", 25f,
            "Stone Skin: armor per rank, the same in every biome, at most StoneSkinArmorCapPercent of the worn gear's armor.",
            "Каменная кожа: брони за ранг, одинаково в любом биоме, не больше StoneSkinArmorCapPercent от брони надетых вещей.", 500f);
        _stoneSkinCap = F("StoneSkinArmorCapPercent", 50f,
            "Stone Skin: its flat armor (StoneSkinArmor × rank) is at most this percent of the armor of the worn helmet,"
            + " chest, legs and cape, so it does not outweigh light early gear. 0 = no flat armor.",
            "Каменная кожа: её плоская броня (StoneSkinArmor × ранг) — не больше стольких процентов брони надетых шлема, нагрудника,"
            + " поножей и плаща, чтобы не перевешивать лёгкие вещи начала игры. 0 — без плоской брони.", 1000f);
        _stoneSkin = F("StoneSkinPercent", 5f, "Stone Skin: percent more armor of the worn helmet, chest, legs and cape per rank.",
            "Каменная кожа: на сколько процентов больше броня надетых шлема, нагрудника, поножей и плаща за ранг.", 100f);
        _firmStance = F("FirmStancePercent", 10f, "Firm Stance: percent less stamina a block costs per rank.",
            "Крепкая стойка: на сколько процентов меньше выносливости стоит блок за ранг.", 50f);
        _lastStandSeconds = F("LastStandSeconds", 3f, "Last Stand: seconds without damage after a deadly blow left 1 health.",
            "Последний рубеж: сколько секунд без урона после смертельного удара, оставившего 1 здоровья.", 30f);
        _lastStandCooldown = F("LastStandCooldown", 120f, "Last Stand: seconds before it can save again.",
            "Последний рубеж: через сколько секунд может спасти снова.", 3600f);
        // This is a string so it can hold one value per rank. GraniteArmor parses it.
        _granite = config.BindConfig(Section, "GraniteArmor", "5, 8",
            "EN: Granite: armor per charge at rank 1 and rank 2, comma separated, in the Meadows; it grows"
            + " with the amulet's biome and the gear's level like Bulwark's armor."
            + " RU: Гранит: броня за заряд на 1-м и 2-м ранге, через запятую, на Лугах; растёт с биомом амулета"
            + " и уровнем вещей, как броня Твердыни.", true, order++);
        // The 1–20 range matches the clamp in GraniteStacks.
        _graniteStacks = config.BindConfig(Section, "GraniteCharges", 5,
            "EN: Granite: most charges. RU: Гранит: наибольшее число зарядов.", true, order++, new AcceptableValueRange<int>(1, 20));
        _graniteSeconds = F("GraniteSeconds", 10f, "Granite: seconds the charges last after the last block.",
            "Гранит: сколько секунд держатся заряды после последнего блока.", 120f);
        _steadfast = F("SteadfastPercent", 50f,
            "Steadfast: percent slower the stagger builds up on the tank.",
            "Неколебимость: на сколько процентов медленнее копится оглушение на танке.", 90f);
        _crushing = F("CrushingBlowDamage", 1.5f,
            "Crushing Blow with talents: damage as a share of a normal hit of the weapon in hand"
            + " ([Abilities.Tank] ShieldBashDamage does not count).",
            "Оглушающий удар с талантами: урон в долях обычного удара оружием в руке"
            + " ([Abilities.Tank] ShieldBashDamage не действует).", 10f);
        _crushingLightning = F("CrushingBlowLightning", 0.5f,
            "Crushing Blow with talents: lightning added, as a share of a normal hit.",
            "Оглушающий удар с талантами: добавленная молния в долях обычного удара.", 10f);
        _thorsWrath = F("ThorsWrathPercent", 5f, "Thor's Wrath: percent more Crushing Blow damage (its lightning too) per rank.",
            "Гнев Тора: на сколько процентов больше урон Оглушающего удара (и его молния) за ранг.", 100f);
        _magni = F("MagniMightHealth", 25f, "Might of Magni: health per rank.", "Сила Магни: здоровья за ранг.", 500f);
        _sparks = F("SparkingShieldPercent", 10f,
            "Sparking Shield: lightning on the attacker as a percent of the blocked damage, per rank.",
            "Искрящий щит: молния по атакующему в процентах заблокированного урона за ранг.", 200f);
        _retaliation = F("RetaliationPercent", 15f,
            "Retaliation: percent more damage of the next hit after a block, per rank.",
            "Ответный удар: на сколько процентов больше урон следующего удара после блока за ранг.", 200f);
        _retaliationSeconds = F("RetaliationSeconds", 3f, "Retaliation: seconds after the block the bonus waits for a hit.",
            "Ответный удар: сколько секунд после блока прибавка ждёт удара.", 30f);
        _shatter = F("ShatterPercent", 10f,
            "Shatter: percent more damage to staggered and knocked back enemies.",
            "Сокрушение: на сколько процентов больше урон по оглушённым и отброшенным врагам.", 200f);
        _bulwarkChance = F("BulwarkChancePercent", 5f,
            "Bulwark: percent chance per rank that a hit or a block triggers it; the rest is [Abilities.Tank] PassiveBulwark*.",
            "Твердыня: шанс в процентах за ранг, что удар или блок её вызовет; остальное — [Abilities.Tank] PassiveBulwark*.", 100f);
        _fury = F("DefendersFuryAdrenaline", 1f, "Defender's Fury: adrenaline a second per rank, on top of [Talents] AdrenalinePerSecond.",
            "Ярость защитника: адреналина в секунду за ранг сверх [Talents] AdrenalinePerSecond.", 20f);
        _shieldMaster = F("ShieldMasterSkill", 2f, "Shield Master: Blocking skill per rank.",
            "Мастер щита: навыка «Блок» за ранг.", 20f);
        // These three entries feed the numeric modifiers set in Configure, so changing any of them
        // tells ClassTalents to drop its cache.
        EventHandler changed = (_, _) => ClassTalents.ForgetCache();
        _firmStance.SettingChanged += changed;
        _steadfast.SettingChanged += changed;
        _shieldMaster.SettingChanged += changed;
    }

    /// <summary>
    /// StoneSkinCap is floored at 0, which removes Stone Skin's flat armor. GraniteStacks repeats
    /// the config's 1–20 range.
    /// </summary>
    private static float StoneSkinCap => Per(_stoneSkinCap, 50f);
    private static int GraniteStacks => Mathf.Clamp(_graniteStacks?.Value ?? 5, 1, 20);

    private static float GraniteArmor(int rank)
    {
        // If parsing gives null, the defaults 5 and 8 are used. The rank picks an entry, and ranks
        // past the list reuse the last one: rank 3 with "5, 8" gives 8. Rank 0 gives 0.
        var levels = AbilityClass.Parse(_granite?.Value) ?? new[] { 5f, 8f };
        return rank > 0 ? levels[Mathf.Clamp(rank - 1, 0, levels.Length - 1)] : 0f;
    }

    /// <summary>
    /// The Last Stand window is clamped to 0–30 s, the cooldown is only floored at 0, and Steadfast
    /// is clamped to 0–90%.
    /// </summary>
    private static float LastStandSeconds => Mathf.Clamp(_lastStandSeconds?.Value ?? 3f, 0f, 30f);
    private static float LastStandCooldown => Mathf.Max(0f, _lastStandCooldown?.Value ?? 120f);
    private static float SteadfastPercent => Mathf.Clamp(_steadfast?.Value ?? 50f, 0f, 90f);

    internal static bool On(AbilityClass c) => ClassTalents.IsOn(c);
    /// <summary>
    /// False when no tree is active or the active tree's class Id is not "Tank".
    /// </summary>
    private static bool TankTree => ClassTalents.Active?.Class?.Id == "Tank";

    /// <summary>
    /// The interval has a floor of 0.5 s, so it is never zero. The percent stays within 0–100 and
    /// the duration within 0–60 s.
    /// </summary>
    internal static void TauntHeal(out float percent, out float seconds, out float interval)
    {
        percent = Mathf.Clamp(_tauntHeal?.Value ?? 30f, 0f, 100f);
        seconds = Mathf.Clamp(_tauntHealSeconds?.Value ?? 12f, 0f, 60f);
        interval = Mathf.Clamp(_tauntHealInterval?.Value ?? 3f, 0.5f, 30f);
    }

    /// <summary>
    /// At rank 3 with defaults this is 1 + 15/100 = 1.15. CrushingShare then becomes 1.5 × 1.15 =
    /// 1.725 and CrushingLightning 0.5 × 1.15 = 0.575.
    /// </summary>
    private static float ThorsGrowth => 1f + Per(_thorsWrath, 5f) * ClassTalents.RankOf("ThorsWrath") / 100f;
    internal static float CrushingShare => Mathf.Max(0f, _crushing?.Value ?? 1.5f) * ThorsGrowth;
    internal static float CrushingLightning => Mathf.Max(0f, _crushingLightning?.Value ?? 0.5f) * ThorsGrowth;

    /// <summary>
    /// Rank 0 whenever the Tank tree is inactive, so BulwarkChance is 0 too. At rank 3 the chance
    /// is 15.
    /// </summary>
    internal static int BulwarkRank => TankTree ? ClassTalents.RankOf("Bulwark") : 0;
    internal static float BulwarkChance => Per(_bulwarkChance, 5f) * BulwarkRank;

    /// <summary>
    /// Fills the tree's stats effect. Three ranks set modifiers, and Stone Skin, Might of Magni and
    /// Steadfast set tooltip lines; the armor and health themselves come from the Harmony patches.
    /// </summary>
    private static void Configure(SE_Stats effect)
    {
        var shield = Per(_shieldMaster, 2f) * ClassTalents.RankOf("ShieldMaster");
        // With no Shield Master ranks the skill type is None, so a zero modifier is attached to no
        // skill.
        effect.m_skillLevel = shield > 0f ? Skills.SkillType.Blocking : Skills.SkillType.None;
        effect.m_skillLevelModifier = shield;
        var stance = Per(_firmStance, 10f) * ClassTalents.RankOf("FirmStance");
        // Rank 2 at the default gives 20, so the modifier is -0.2. The reduction is capped at 90%,
        // a modifier of -0.9.
        effect.m_blockStaminaUseModifier = -Mathf.Min(90f, stance) / 100f;
        var steady = ClassTalents.RankOf("Steadfast") > 0;
        // Steadfast gives the same value at any rank above 0: -0.5 with the default 50%.
        effect.m_staggerModifier = steady ? -SteadfastPercent / 100f : 0f;
        var lines = new List<string>();
        var skin = ClassTalents.RankOf("StoneSkin");
        if (skin > 0)
            lines.Add(L("Armor up to +" + N(Per(_stoneSkinArmor, 25f) * skin) + " and gear armor +" + N(Per(_stoneSkin, 5f) * skin) + "%",
                "Броня до +" + N(Per(_stoneSkinArmor, 25f) * skin) + " и броня вещей +" + N(Per(_stoneSkin, 5f) * skin) + "%"));
        var magni = ClassTalents.RankOf("MagniMight");
        if (magni > 0)
            lines.Add(L("Health +" + N(Per(_magni, 25f) * magni), "Здоровье +" + N(Per(_magni, 25f) * magni)));
        if (steady)
            lines.Add(L("Stagger builds up " + N(SteadfastPercent) + "% slower", "Оглушение копится на " + N(SteadfastPercent) + "% медленнее"));
        // With no matching ranks the list is empty and the tooltip becomes an empty string.
        effect.m_tooltip = string.Join("\n", lines.ToArray());
    }

    /// <summary>
    /// The null check makes repeated calls do nothing. The $ names refer to keys in Texts, which
    /// Shared.AddTexts registers.
    /// </summary>
    internal static void Register()
    {
        if (_graniteEffect != null) return;
        _graniteEffect = ScriptableObject.CreateInstance<TalentStackEffect>();
        _graniteEffect.name = "SE_QUAVETO_Granite";
        _graniteEffect.m_name = "$quaveto_tal_granite";
        _graniteEffect.m_icon = Abilities.LoadIcon("talent_granite");
        _lastStandEffect = ScriptableObject.CreateInstance<SE_Stats>();
        _lastStandEffect.name = "SE_QUAVETO_LastStand";
        _lastStandEffect.m_name = "$quaveto_tal_laststand";
        _lastStandEffect.m_tooltip = "$quaveto_tal_laststand_tt";
        _lastStandEffect.m_icon = Abilities.LoadIcon("talent_last_stand");
        Shared.AddTexts(Texts);
    }

    /// <summary>
    /// Key, English and Russian triples for Shared.AddTexts. The first three name the Granite and
    /// Last Stand effects and give Last Stand's tooltip.
    /// </summary>
    private static readonly (string Key, string En, string Ru)[] Texts =
    {
        ("quaveto_tal_granite", "Granite", "Гранит"),
        ("quaveto_tal_laststand", "Last Stand", "Последний рубеж"),
        ("quaveto_tal_laststand_tt", "Nothing takes health.", "Урон не проходит."),
        ("quaveto_ab_mirrorshield", "Mirror Shield", "Зеркальный щит"),
        ("quaveto_ab_mirrorshield_desc", "For 6 s every block sends 50% of the blocked damage back to the attacker.",
            "6 с: каждый блок возвращает атакующему 50% заблокированного урона."),
        ("quaveto_ab_thunderram", "Thunder Ram", "Громовой таран"),
        ("quaveto_ab_thunderram_desc", "A dash of 8 m behind the shield. The first enemy takes 100% of a hit +"
            + " lightning and is staggered (bosses and chieftains are only slowed); the enemies around fly back.",
            "Рывок на 8 м со щитом. Первый враг получает 100% удара + молнию и оглушается (боссы и вожаки только"
            + " замедляются); враги рядом отлетают."),
        ("quaveto_ab_battlecry", "Battle Cry", "Боевой клич"),
        ("quaveto_ab_battlecry_desc", "For 20 s: the tank +15% gear armor, the players within 15 m +20% stamina regeneration.",
            "На 20 с: танку +15% брони вещей, игрокам в 15 м +20% восстановления выносливости."),
        ("quaveto_ab_thrownshield", "Thrown Shield", "Брошенный щит"),
        ("quaveto_ab_thrownshield_desc", "The shield flies up to 20 m and bounces on into 2 more enemies: a hit's"
            + " damage to each, and each is taunted for 4 s.",
            "Щит летит до 20 м и отскакивает ещё в 2 врагов: урон удара каждому и провокация на 4 с."),
        ("quaveto_ab_unbreakablewall", "Unbreakable Wall", "Несокрушимая стена"),
        ("quaveto_ab_unbreakablewall_desc", "Ultimate: for 15 s the tank and every player within 30 m get +50% of"
            + " their own gear armor; the tank moves 30% slower.",
            "Ульта: на 15 с танку и всем игрокам в 30 м — +50% брони своих вещей; танк медленнее на 30%."),
        ("quaveto_ab_thunderwall", "Thunder Wall", "Грозовая стена"),
        ("quaveto_ab_thunderwall_desc", "Ultimate: for 12 s +25% gear armor, 40% slower; every block strikes the"
            + " attacker with lightning for 60% of a hit, and every 2 s lightning strikes all enemies within 5 m for 30%.",
            "Ульта: на 12 с +25% брони вещей, медленнее на 40%; каждый блок бьёт атакующего молнией на 60% удара,"
            + " а раз в 2 с разряд бьёт всех врагов в 5 м на 30%."),
        ("se_quaveto_dazed", "Dazed", "Оглушён"),
        ("se_quaveto_taunted_shield", "Taunted", "Спровоцирован"),
    };

    /// <summary>
    /// Called only from BlockPatch, after a successful local block with more than 0.1 blocked
    /// damage. Granite, Retaliation and Sparking Shield each need their own rank. The Mirror Shield
    /// and Thunder Wall calls need only a living non-player attacker.
    /// </summary>
    private static void Blocked(Player player, Character attacker, float blocked, float before, HitData.DamageTypes incoming)
    {
        var granite = ClassTalents.RankOf("Granite");
        if (granite > 0 && _graniteEffect != null)
        {
            // Adds or refreshes a charge, up to GraniteStacks, with the given lifetime; the result
            // may be null. At rank 2 with 3 charges and an ArmorScale of 1, the armor is round(8 ×
            // 3 × 1) = 24.
            var charge = ClassTalents.Stack(player, _graniteEffect, Per(_graniteSeconds, 10f), GraniteStacks);
            if (charge != null) charge.m_addArmor = Mathf.Round(GraniteArmor(granite) * charge.m_stacks * ClassTalents.ArmorScale(player));
        }
        if (ClassTalents.RankOf("Retaliation") > 0) _retaliateUntil = Time.time + Per(_retaliationSeconds, 3f);
        if (attacker != null && !attacker.IsDead() && attacker is not Player
            && ClassTalents.RankOf("SparkingShield") > 0)
            TankStrikes.Zap(player, attacker, blocked * Per(_sparks, 10f) * ClassTalents.RankOf("SparkingShield") / 100f);
        if (attacker != null && !attacker.IsDead() && attacker is not Player)
        {
            MirrorShield.Blocked(player, attacker, blocked, before, incoming);
            ThunderWall.Blocked(player, attacker);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    private static class ArmorPatch
    {
        /// <summary>
        /// With 80 gear armor, Stone Skin rank 4 and defaults: flat = min(100, 80 × 50 / 100) = 40,
        /// percent part = 80 × 20 / 100 = 16, so the result rises by 56.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer || !TankTree) return;
            var skin = ClassTalents.RankOf("StoneSkin");
            if (skin <= 0) return;
            var gear = ShieldWall.GearArmor(__instance);
            var flat = Mathf.Min(Per(_stoneSkinArmor, 25f) * skin, gear * StoneSkinCap / 100f);
            __result += Mathf.Round(flat + gear * Per(_stoneSkin, 5f) * skin / 100f);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    private static class HealthPatch
    {
        /// <summary>
        /// hp is the health total from food. Might of Magni rank 3 at the default adds 75.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp)
        {
            if (__instance == Player.m_localPlayer && TankTree)
                hp += Per(_magni, 25f) * ClassTalents.RankOf("MagniMight");
        }
    }

    // Only the local player's own blocks count. The state is the damage before the block;
    // the attacker can be null.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static class BlockPatch
    {
        private static void Prefix(HitData hit, out HitData.DamageTypes __state)
        {
            // Keeps the damage as it stood before BlockAttack ran, so the Postfix can measure how
            // much the block removed. A null hit gives an empty value.
            __state = hit?.m_damage.Clone() ?? default;
        }

        private static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result,
            HitData.DamageTypes __state)
        {
            // Only a successful block by the local player counts, and only while the Tank tree is
            // active.
            if (!__result || hit == null || __instance is not Player player || player != Player.m_localPlayer
                || !TankTree) return;
            // With 100 blockable damage before and 30 after, blocked is 70. Anything at or below
            // 0.1 is treated as nothing blocked.
            var before = __state.GetTotalBlockableDamage();
            var blocked = before - hit.GetTotalBlockableDamage();
            if (blocked <= 0.1f) return;
            // Any exception from the block effects is caught and logged, so it does not escape
            // into BlockAttack's Postfix.
            try
            {
                Blocked(player, attacker, blocked, before, __state);
            }
            catch (Exception e)
            {
                Shared.Log.LogWarning("QUAVETO: a tank block effect failed: " + e.Message);
            }
        }
    }

    // The local player's hits on enemies get Retaliation's bonus here and Shatter's mark,
    // which is read and cleared again in RPC_Damage.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class HitPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only hits on non-player characters get these bonuses.
            if (hit == null || __instance == null || __instance.IsPlayer() || !TankTree) return;
            var local = Player.m_localPlayer;
            if (local == null || hit.GetAttacker() != local) return;
            // Zero-damage hits and hits made while TankStrikes.Striking is set do not use up the
            // bonus. Rank 2 at the default multiplies the hit by 1.3.
            if (_retaliateUntil > 0f && Time.time < _retaliateUntil && hit.GetTotalDamage() > 0f && !TankStrikes.Striking)
            {
                _retaliateUntil = 0f;
                hit.ApplyModifier(1f + Per(_retaliation, 15f) * ClassTalents.RankOf("Retaliation") / 100f);
            }
            // The mark goes on every local hit while Shatter is ranked, whatever state the target
            // is in. TakePatch checks the target's state later.
            if (ClassTalents.RankOf("Shatter") > 0) hit.m_toolTier |= ShatterMark;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class TakePatch
    {
        /// <summary>
        /// This runs first so the mark is cleared before any other RPC_Damage prefix sees
        /// m_toolTier.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // The mark is cleared from every marked hit, even when no bonus applies. The ×1.1
            // default bonus applies only when the attacker is a Player and the target is
            // staggering or knocked back.
            if (hit == null || __instance == null || (hit.m_toolTier & ShatterMark) == 0) return;
            hit.m_toolTier &= ~ShatterMark;
            if (hit.GetAttacker() is Player && (__instance.IsStaggering() || __instance.IsKnockedBack()))
                hit.ApplyModifier(1f + Per(_shatter, 10f) / 100f);
        }
    }

    // Runs before the damage is applied: a deadly hit is cancelled and leaves 1 health instead.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    private static class LastStandPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Covers only the local player, and not once they are dead.
            if (hit == null || __instance != Player.m_localPlayer || __instance.IsDead()) return;
            // While Last Stand lasts, incoming hits do nothing.
            if (Time.time < _guardUntil)
            {
                // This branch checks neither the tree nor the rank, so any hit inside the window
                // is zeroed.
                hit.ApplyModifier(0f);
                return;
            }
            if (!TankTree || ClassTalents.RankOf("LastStand") <= 0 || Time.time < _lastStandReady) return;
            var health = __instance.GetHealth();
            // The hit is scaled by Game.m_localDamgeTakenRate and compared with current health. At
            // 40 health, a 50 damage hit with a rate of 1 triggers Last Stand, while a 39 damage
            // hit goes through.
            if (health <= 0f || hit.GetTotalDamage() * Game.m_localDamgeTakenRate < health) return;
            hit.ApplyModifier(0f);
            // The hit is zeroed first and health is then set to 1, so the player survives at
            // exactly 1.
            __instance.SetHealth(1f);
            var seconds = LastStandSeconds;
            _guardUntil = Time.time + seconds;
            // The cooldown starts when Last Stand saves: with the default, it cannot trigger again
            // for 120 s.
            _lastStandReady = Time.time + LastStandCooldown;
            if (_lastStandEffect != null && seconds > 0f)
            {
                // The shared effect instance gets this window's length before it is added. With 0
                // seconds no icon is shown and _guardUntil equals now, so no hit is blocked.
                _lastStandEffect.m_ttl = seconds;
                __instance.GetSEMan()?.AddStatusEffect(_lastStandEffect, true, 0);
            }
            // The visual plays every time Last Stand saves, even when the window is 0 seconds.
            AbilityFx.Play(__instance.transform.position, Quaternion.identity, "fx_GP_Activation", "fx_shield_start");
        }
    }
}

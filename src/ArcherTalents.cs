/*
 * Builds the Archer talent tree and makes its ranks work in play. Build lays out the nodes, and
 * their tooltips read the config entries that Bind creates. Register creates the two kill-stack
 * effects that OnKill refreshes. Harmony patches apply the ranks at each stage of a bow shot: the
 * draw, its stamina cost, the attack start, projectile setup and damage. Shared static state ties
 * them together: the config entries (null until Bind runs, so every reader falls back to Bind's
 * default), the Arrow Whirl shot counter and two bit marks. MarkPatch sets the marks on a hit's
 * tool tier inside Character.Damage, and TakePatch reads and strips them in RPC_Damage on the
 * target's side.
 */
using System;
using Jotunn.Configs;
using Jotunn.Managers;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// The Archer's tree. Wind holds the fan, the draw speed, the whirl, poison,
/// light step and Odin's Storm; Hawk's Eye holds the aimed shot, damage, range
/// and Ullr's Eye; the class row holds Elemental Arrows, the class passive.
/// </summary>
internal static class ArcherTalents
{
    /// <summary>
    /// Config section under which Bind files every entry of this tree.
    /// </summary>
    private const string Section = "Talents.Archer";

    // Bits set on a hit's tool tier when it is dealt, read back and cleared when it lands.
    private const short VenomMark = 1024;
    /// <summary>
    /// Each mark is a single bit (1024 is 1 &lt;&lt; 10, 2048 is 1 &lt;&lt; 11), so both can be
    /// OR'd onto the tool tier together and masked off again without touching the lower bits that
    /// carry the real tier.
    /// </summary>
    private const short WoundedMark = 2048;

    /// <summary>
    /// Bound in Bind. Every reader uses ?.Value with the same default Bind gives, so tooltips and
    /// patches still work before binding.
    /// </summary>
    private static ConfigEntry<float> _aimedShare;
    private static ConfigEntry<float> _sharpPoint;
    private static ConfigEntry<float> _wideFan;
    private static ConfigEntry<float> _lightString;
    private static ConfigEntry<float> _steadyHand;
    private static ConfigEntry<int> _whirlEvery;
    private static ConfigEntry<int> _whirlArrows;
    private static ConfigEntry<float> _whirlDamage;
    private static ConfigEntry<float> _whirlCone;
    private static ConfigEntry<float> _longFrom;
    private static ConfigEntry<float> _longPerMeter;
    private static ConfigEntry<float> _longMost;
    private static ConfigEntry<float> _poisonChance;
    private static ConfigEntry<float> _poisonShare;
    private static ConfigEntry<float> _secondWind;
    private static ConfigEntry<float> _trueEye;
    private static ConfigEntry<float> _stepSpeed;
    private static ConfigEntry<int> _stepStacks;
    private static ConfigEntry<float> _stepSeconds;
    private static ConfigEntry<float> _prey;
    private static ConfigEntry<int> _preyStacks;
    private static ConfigEntry<float> _preySeconds;
    private static ConfigEntry<float> _venom;
    private static ConfigEntry<float> _wounded;
    private static ConfigEntry<float> _woundedHealth;
    private static ConfigEntry<float> _elementalChance;
    private static ConfigEntry<float> _veteran;
    private static ConfigEntry<float> _masterSkill;

    // The two stacks a kill gives: Light Step makes the player faster and Taste
    // of Prey every arrow harder, each ending when the time runs out.
    private static TalentStackEffect _step;
    /// <summary>
    /// Null until Register runs. OnKill checks for null and skips the stack, so kills before
    /// registration add nothing.
    /// </summary>
    private static TalentStackEffect _preyEffect;

    // How many shots Arrow Whirl has counted since its last fan.
    private static int _shots;

    /// <summary>Russian or English, by the game's language.</summary>
    private static string L(string en, string ru) => Shared.IsRussian() ? ru : en;

    /// <summary>A number for the tooltip, without float noise.</summary>
    private static string N(float value) => Levels.Num(value);

    /// <summary>
    /// The tree for the Archer class. <paramref name="storm"/> and
    /// <paramref name="ullr"/> are its two ultimate abilities, lent by the
    /// class like the rest.
    /// </summary>
    internal static TalentTree Build(AbilityClass c, Ability fan, Ability aimed, Ability disengage, Ability pinning, Ability storm, Ability ullr)
    {
        // ExtraAdrenaline uses the configured Veteran amount times the Veteran rank, with
        // negatives floored at 0. For example, 1 per rank at rank 2 adds 2 a second.
        TalentTree tree = new TalentTree
        {
            Class = c,

            LeftEn = "Wind", LeftRu = "Ветер",
            RightEn = "Hawk's Eye", RightRu = "Соколиный глаз",
            LeftColor = new Color32(120, 200, 140, 255),
            RightColor = new Color32(222, 182, 84, 255),

            NumbersEn = "With your bow now (fully drawn)",
            NumbersRu = "С вашим луком сейчас (полное натяжение)",

            Configure = Configure,

            // Adrenaline on top of the amulet's.
            ExtraAdrenaline = () => Mathf.Max(0f, _veteran?.Value ?? 1f) * ClassTalents.RankOf("Veteran")
        };
        // Called by the tree on a kill, which feeds Light Step and Taste of Prey.
        tree.OnKill = OnKill;

        // ------ The base row of wind ------
        tree.Nodes.Add(Act("L0", "ArrowFan", fan, TalentKind.Ability,
            r => Abilities.Localize(fan.Summary)));
        // Each describe lambda gets the rank r, so the tooltip grows with it. With the default of
        // 1 arrow, rank 3 reads "+3 arrows".
        tree.Nodes.Add(Rune("L1", "WideFan", 'ᚹ', 3, "Wide Fan", "Широкий веер",
            r => L("+" + N(Per(_wideFan, 1f) * r) + " arrows in Arrow Fan.",
                "+" + N(Per(_wideFan, 1f) * r) + " стрел в Веере стрел.")));
        tree.Nodes.Add(Rune("L2", "LightString", 'ᚱ', 2, "Light String", "Лёгкая тетива",
            r => L("The bow draws " + N(Per(_lightString, 8f) * r) + "% faster (the same draw, only quicker).",
                "Лук натягивается на " + N(Per(_lightString, 8f) * r) + "% быстрее (то же натяжение, только быстрее).")));
        // A one-rank rune, so r is not used. The counts come from the clamped WhirlEvery and
        // WhirlArrows, so the text matches what ShotPatch actually does.
        tree.Nodes.Add(Rune("L3", "ArrowWhirl", 'ᛋ', 1, "Arrow Whirl", "Вихрь стрел",
            r => L($"Every {WhirlEvery}th bow shot looses a fan of {WhirlArrows} arrows, {Pct(_whirlDamage, 0.5f)}% damage each, for one arrow from the quiver.",
                $"Каждый {WhirlEvery}-й выстрел из лука — веер из {WhirlArrows} стрел по {Pct(_whirlDamage, 0.5f)}% урона, из колчана уходит одна.")));
        // Neither the chance nor the share scales with rank here. PoisonPatch also only checks
        // that the rank is above 0.
        tree.Nodes.Add(Rune("L4", "PoisonTips", 'ᚦ', 1, "Poisoned Tips", "Ядовитые наконечники",
            r => L("Each arrow has a " + N(Per(_poisonChance, 10f)) + "% chance to carry " + N(Per(_poisonShare, 30f)) + "% of its damage as poison.",
                "Каждая стрела с шансом " + N(Per(_poisonChance, 10f)) + "% несёт " + N(Per(_poisonShare, 30f)) + "% своего урона ядом.")));
        // Speed per charge scales with rank, while the charge cap and duration do not, matching
        // OnKill.
        tree.Nodes.Add(Rune("L5", "LightStep", 'ᛖ', 2, "Light Step", "Лёгкая поступь",
            r => L($"A kill gives a charge: +{N(Per(_stepSpeed, 2f) * r)}% movement speed per charge, up to {StepStacks} charges. It lasts {N(Per(_stepSeconds, 15f))} s, every kill renews the time.",
                $"Убийство даёт заряд: +{N(Per(_stepSpeed, 2f) * r)}% к скорости движения за каждый заряд, до {StepStacks} зарядов. Держится {N(Per(_stepSeconds, 15f))} с, новое убийство обновляет время.")));
        tree.Nodes.Add(Rune("L6", "Venom", 'ᚾ', 1, "Venom in the Blood", "Яд в крови",
            r => L("+" + N(Per(_venom, 10f)) + "% arrow damage to poisoned targets.",
                "+" + N(Per(_venom, 10f)) + "% урона стрелами по отравленным целям.")));
        // Uses the ultimate's own live text when its instance exists, and otherwise the ability's
        // localized summary.
        tree.Nodes.Add(Act("L7", "OdinsStorm", storm, TalentKind.Ult,
            r => OdinsStorm.Instance?.Text() ?? Abilities.Localize(storm.Summary)));

        // ------ The base row of Hawk's eye ------
        tree.Nodes.Add(Act("R0", "AimedShot", aimed, TalentKind.Ability,
            r => L("The next fully drawn arrow deals " + Pct(_aimedShare, 2f) + "% damage, flies dead straight and throws the target back. " +
                   "Released early, the arrow flies plain and the shot keeps waiting.",
                "Следующая стрела с полным натяжением наносит " + Pct(_aimedShare, 2f) + "% урона, летит идеально прямо и отбрасывает цель. " +
                "Отпущенная раньше стрела летит как обычная, а выстрел ждёт дальше.")));
        // At rank 3 with the default of 5, the tooltip shows +15%, the same factor AimedShare
        // applies.
        tree.Nodes.Add(Rune("R1", "SharpPoint", 'ᛏ', 3, "Sharp Point", "Острый наконечник",
            r => L("+" + N(Per(_sharpPoint, 5f) * r) + "% Aimed Shot damage.", "+" + N(Per(_sharpPoint, 5f) * r) + "% урона Меткого выстрела.")));
        tree.Nodes.Add(Rune("R2", "SteadyHand", 'ᛁ', 2, "Steady Hand", "Твёрдая рука",
            r => L(N(Per(_steadyHand, 15f) * r) + "% less arrow spread and drop.",
                "Разброс и падение стрел меньше на " + N(Per(_steadyHand, 15f) * r) + "%.")));
        // With the defaults, a hit at 25 m gets (25 − 15) × 1 = 10%, and one at 40 m would get 25%
        // but is capped at 20%.
        tree.Nodes.Add(Rune("R3", "LongShot", 'ᛉ', 1, "Long Shot", "Дальний выстрел",
            r => L("+" + N(Per(_longPerMeter, 1f)) + "% arrow damage for every meter beyond " + N(Per(_longFrom, 15f)) + " m, up to +" + N(Per(_longMost, 20f)) + "%.",
                "+" + N(Per(_longPerMeter, 1f)) + "% урона стрелы за каждый метр дальше " + N(Per(_longFrom, 15f)) + " м, до +" + N(Per(_longMost, 20f)) + "%.")));
        tree.Nodes.Add(Rune("R4", "TrueEye", 'ᛈ', 2, "True Eye", "Верный глаз",
            r => L("+" + N(Per(_trueEye, 5f) * r) + "% bow damage.", "+" + N(Per(_trueEye, 5f) * r) + "% урона луков.")));
        // Like Light Step, the percent per charge scales with rank, and the cap and duration do
        // not.
        tree.Nodes.Add(Rune("R5", "TasteOfPrey", 'ᚢ', 2, "Taste of Prey", "Вкус добычи",
            r => L($"A kill gives a charge: +{N(Per(_prey, 2f) * r)}% bow damage per charge, up to {PreyStacks} charges. It lasts {N(Per(_preySeconds, 20f))} s, every kill renews the time.",
                $"Убийство даёт заряд: +{N(Per(_prey, 2f) * r)}% урона луков за каждый заряд, до {PreyStacks} зарядов. Держится {N(Per(_preySeconds, 20f))} с, новое убийство обновляет время.")));
        // The threshold is compared against the target's health in TakePatch, on the receiving
        // side.
        tree.Nodes.Add(Rune("R6", "WoundedPrey", 'ᛞ', 1, "Wounded Prey", "Подранок",
            r => L("+" + N(Per(_wounded, 10f)) + "% arrow damage to targets below " + N(Per(_woundedHealth, 30f)) + "% health.",
                "+" + N(Per(_wounded, 10f)) + "% урона стрелами по целям, у которых меньше " + N(Per(_woundedHealth, 30f)) + "% здоровья.")));
        tree.Nodes.Add(Act("R7", "UllrsEye", ullr, TalentKind.Ult,
            r => UllrsEye.Instance?.Text() ?? Abilities.Localize(ullr.Summary)));

        // ------ The class row ------
        // The first rune of the row is the class passive itself.
        TalentNode elemental = Rune("C0", "ElementalArrows", 'ᚠ', 3, "Elemental Arrows", "Стихийные стрелы",
            r => L("Class passive: a " + N(Per(_elementalChance, 8f) * r) + "% chance that a single arrow is followed by one more of frost, fire or poison at half its damage; then a short rest.",
                "Пассивка класса: с шансом " + N(Per(_elementalChance, 8f) * r) + "% за одиночной стрелой летит ещё одна — морозом, огнём или ядом, в половину её урона; потом короткий отдых."));
        // Marks this rune as the class passive, so it heads the class row.
        elemental.ClassPassive = true;
        tree.Nodes.Add(elemental);
        TalentNode veteran = Rune("C1", "Veteran", 'ᚨ', 2, "Veteran", "Ветеранство",
            r => L("+" + N(Per(_veteran, 1f) * r) + " adrenaline a second on top of the amulet's.",
                "+" + N(Per(_veteran, 1f) * r) + " ед. адреналина в секунду сверх амулета."));
        // The class runes name their predecessor by Id: Veteran names C0 and Bow Master names C1.
        veteran.After = "C0";
        tree.Nodes.Add(veteran);
        TalentNode master = Rune("C2", "BowMaster", 'ᛟ', 3, "Bow Master", "Мастер лука",
            r => L("+" + N(Per(_masterSkill, 3f) * r) + " to the Bows skill.",
                "+" + N(Per(_masterSkill, 3f) * r) + " к навыку «Луки»."));
        master.After = "C1";
        tree.Nodes.Add(master);
        tree.Nodes.Add(Act("C3", "Disengage", disengage, TalentKind.Ability,
            r => Abilities.Localize(disengage.Summary)));
        tree.Nodes.Add(Rune("C4", "SecondWind", 'ᚷ', 2, "Second Wind", "Второе дыхание",
            r => L("Drawing a bow costs " + N(Per(_secondWind, 15f) * r) + "% less stamina.",
                "Натяжение лука тратит на " + N(Per(_secondWind, 15f) * r) + "% меньше выносливости.")));
        tree.Nodes.Add(Act("C5", "PinningArrow", pinning, TalentKind.Ability,
            r => PinningArrow.Instance?.Text() ?? Abilities.Localize(pinning.Summary)));
        return tree;
    }

    /// <summary>
    /// Ability and ultimate nodes always have a single rank and carry the Ability they unlock.
    /// </summary>
    private static TalentNode Act(string id, string key, Ability ability, TalentKind kind, Func<int, string> describe)
    {
        return new TalentNode { Id = id, Key = key, Ability = ability, Kind = kind, Max = 1, Describe = describe };
    }

    /// <summary>
    /// Rune nodes carry their own bilingual name, glyph and rank cap. They have no Ability.
    /// </summary>
    private static TalentNode Rune(string id, string key, char rune, int max, string en, string ru, Func<int, string> describe)
    {
        return new TalentNode { Id = id, Key = key, Kind = TalentKind.Rune, Rune = rune, Max = max, NameEn = en, NameRu = ru, Describe = describe };
    }

    /// <summary>
    /// Per turns a missing entry into the fallback and floors negatives at 0. Pct turns a share
    /// into a percent string, so 0.5 becomes "50".
    /// </summary>
    private static float Per(ConfigEntry<float> entry, float fallback) => Mathf.Max(0f, entry?.Value ?? fallback);
    private static string Pct(ConfigEntry<float> share, float fallback) => N(Mathf.Max(0f, share?.Value ?? fallback) * 100f);

    /// <summary>
    /// Must run before play for the settings to take effect. Until then, every reader uses its
    /// fallback.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        // The counter is captured by both local functions and increments on each bind, so the
        // entries keep their declaration order in the config UI. Float entries range from 0 to the
        // given max, and int entries from min to max.
        int order = 1;
        ConfigEntry<float> F(string key, float value, string en, string ru, float max)
        {
            return ConfigCategories.BindConfig(config, Section, key, value,
                "EN: " + en + " RU: " + ru, true, order++, new AcceptableValueRange<float>(0f, max));
        }
        ConfigEntry<int> I(string key, int value, string en, string ru, int min, int max)
        {
            return ConfigCategories.BindConfig(config, Section, key, value,
                "EN: " + en + " RU: " + ru, true, order++, new AcceptableValueRange<int>(min, max));
        }
        // The default of 2 means an aimed arrow is worth twice a fully drawn one. AimedShare still
        // floors a 0 setting at 0.1.
        _aimedShare = F("AimedShotShare", 2f, "Aimed Shot with talents: its damage as a share of a fully drawn arrow's (2 = twice).", "Меткий выстрел с талантами: его урон в долях стрелы с полным натяжением (2 — вдвое).", 20f);
        _sharpPoint = F("SharpPointPercent", 5f, "Sharp Point: percent more Aimed Shot damage per rank.", "Острый наконечник: на сколько процентов больше урон Меткого выстрела за ранг.", 100f);
        _wideFan = F("WideFanArrows", 1f, "Wide Fan: arrows added to Arrow Fan per rank.", "Широкий веер: сколько стрел прибавляется к Вееру стрел за ранг.", 10f);
        _lightString = F("LightStringPercent", 8f, "Light String: percent faster bow draw per rank (the draw still plays, only quicker).", "Лёгкая тетива: на сколько процентов быстрее натяжение лука за ранг (натяжение остаётся, только быстрее).", 40f);
        _steadyHand = F("SteadyHandPercent", 15f, "Steady Hand: percent less arrow spread and drop per rank.", "Твёрдая рука: на сколько процентов меньше разброс и падение стрел за ранг.", 45f);
        // These int ranges match the clamps in WhirlEvery, WhirlArrows, StepStacks and PreyStacks.
        _whirlEvery = I("ArrowWhirlEvery", 5, "Arrow Whirl: every this many bow shots, one looses a fan.", "Вихрь стрел: каждый какой по счёту выстрел из лука выпускает веер.", 2, 50);
        _whirlArrows = I("ArrowWhirlArrows", 3, "Arrow Whirl: arrows in its fan.", "Вихрь стрел: сколько стрел в его веере.", 2, 12);
        // Bind allows 0 here, but ShotPatch clamps the value to at least 0.05 when the fan is
        // spread.
        _whirlDamage = F("ArrowWhirlDamage", 0.5f, "Arrow Whirl: damage of each of its arrows as a share of the shot.", "Вихрь стрел: урон каждой его стрелы в долях выстрела.", 3f);
        _whirlCone = F("ArrowWhirlCone", 10f, "Arrow Whirl: width of its fan in degrees.", "Вихрь стрел: ширина его веера в градусах.", 120f);
        _longFrom = F("LongShotFrom", 15f, "Long Shot: meters from which the bonus starts.", "Дальний выстрел: с какого расстояния в метрах начинается прибавка.", 200f);
        _longPerMeter = F("LongShotPerMeter", 1f, "Long Shot: percent more damage for every meter beyond LongShotFrom.", "Дальний выстрел: на сколько процентов больше урон за каждый метр дальше LongShotFrom.", 20f);
        _longMost = F("LongShotMaxPercent", 20f, "Long Shot: most percent it adds.", "Дальний выстрел: наибольшая прибавка в процентах.", 300f);
        _poisonChance = F("PoisonTipsChance", 10f, "Poisoned Tips: percent chance that an arrow carries poison.", "Ядовитые наконечники: шанс в процентах, что стрела понесёт яд.", 100f);
        _poisonShare = F("PoisonTipsPercent", 30f, "Poisoned Tips: poison as a percent of the arrow's damage.", "Ядовитые наконечники: яд в процентах от урона стрелы.", 300f);
        _secondWind = F("SecondWindPercent", 15f, "Second Wind: percent less stamina for drawing a bow, per rank.", "Второе дыхание: на сколько процентов меньше выносливости на натяжение лука за ранг.", 45f);
        _trueEye = F("TrueEyePercent", 5f, "True Eye: percent more bow damage per rank.", "Верный глаз: на сколько процентов больше урон луков за ранг.", 100f);
        _stepSpeed = F("LightStepPercent", 2f, "Light Step: percent more movement speed per charge and rank.", "Лёгкая поступь: на сколько процентов быстрее движение за заряд и ранг.", 30f);
        _stepStacks = I("LightStepCharges", 3, "Light Step: most charges.", "Лёгкая поступь: наибольшее число зарядов.", 1, 20);
        _stepSeconds = F("LightStepSeconds", 15f, "Light Step: seconds the charges last after the last kill.", "Лёгкая поступь: сколько секунд держатся заряды после последнего убийства.", 300f);
        _prey = F("TasteOfPreyPercent", 2f, "Taste of Prey: percent more bow damage per charge and rank.", "Вкус добычи: на сколько процентов больше урон луков за заряд и ранг.", 50f);
        _preyStacks = I("TasteOfPreyCharges", 3, "Taste of Prey: most charges.", "Вкус добычи: наибольшее число зарядов.", 1, 20);
        _preySeconds = F("TasteOfPreySeconds", 20f, "Taste of Prey: seconds the charges last after the last kill.", "Вкус добычи: сколько секунд держатся зарядов после последнего убийства.", 300f);
        _venom = F("VenomPercent", 10f, "Venom in the Blood: percent more arrow damage to poisoned targets.", "Яд в крови: на сколько процентов больше урон стрелами по отравленным целям.", 100f);
        _wounded = F("WoundedPreyPercent", 10f, "Wounded Prey: percent more arrow damage to badly hurt targets.", "Подранок: на сколько процентов больше урон стрелами по тяжело раненым целям.", 100f);
        _woundedHealth = F("WoundedPreyHealth", 30f, "Wounded Prey: health percent below which a target counts as badly hurt.", "Подранок: ниже какого процента здоровья цель считается тяжело раненой.", 100f);
        // Only the chance is per rank here. The passive's damage and cooldown come from another
        // section.
        _elementalChance = F("ElementalArrowsChancePerRank", 8f, "Elemental Arrows as the tree's rune: percent chance per rank; the damage and rest are [Abilities.Archer] PassiveArrowDamage and PassiveArrowCooldown.", "Стихийные стрелы как руна древа: шанс в процентах за ранг; урон и отдых — [Abilities.Archer] PassiveArrowDamage и PassiveArrowCooldown.", 50f);
        _veteran = F("VeteranAdrenaline", 1f, "Veteran: adrenaline a second per rank, on top of [Talents] AdrenalinePerSecond.", "Ветеранство: адреналина в секунду за ранг сверх [Talents] AdrenalinePerSecond.", 20f);
        _masterSkill = F("BowMasterSkill", 3f, "Bow Master: Bows skill per rank.", "Мастер лука: навыка «Луки» за ранг.", 20f);

        // True Eye and Bow Master feed the cached class effect, so a setting
        // change must clear that cache.
        EventHandler onChange = (_, __) => ClassTalents.ForgetCache();
        _trueEye.SettingChanged += onChange;
        _masterSkill.SettingChanged += onChange;
    }

    /// <summary>
    /// The clamps repeat Bind's ranges, so a missing entry or an edited file value cannot push the
    /// whirl below every 2nd shot or outside 2–12 arrows.
    /// </summary>
    private static int WhirlEvery => Mathf.Clamp(_whirlEvery?.Value ?? 5, 2, 50);
    private static int WhirlArrows => Mathf.Clamp(_whirlArrows?.Value ?? 3, 2, 12);
    private static int StepStacks => Mathf.Clamp(_stepStacks?.Value ?? 3, 1, 20);
    private static int PreyStacks => Mathf.Clamp(_preyStacks?.Value ?? 3, 1, 20);

    /// <summary>
    /// True only while the active talent class has the Id "Archer". Every patch checks this, so the
    /// hooks do nothing for other classes.
    /// </summary>
    private static bool ArcherTree => ClassTalents.Active?.Class?.Id == "Archer";

    /// <summary>How much an aimed arrow's damage is worth, with Sharp Point's ranks.</summary>
    internal static float AimedShare
    {
        get
        {
            // With the defaults and Sharp Point at rank 3, this gives 2 × (1 + 5 × 3 / 100) = 2.3.
            // It does not check ArcherTree.
            float share = Mathf.Max(0.1f, _aimedShare?.Value ?? 2f);
            return share * (1f + Per(_sharpPoint, 5f) * ClassTalents.RankOf("SharpPoint") / 100f);
        }
    }

    /// <summary>How many arrows Wide Fan adds to Arrow Fan, 0 off that tree.</summary>
    internal static int FanArrows => ArcherTree ? Mathf.RoundToInt(Per(_wideFan, 1f) * ClassTalents.RankOf("WideFan")) : 0;

    /// <summary>Elemental Arrows' chance in percent, 0 off that tree.</summary>
    internal static float ElementalChance
    {
        get
        {
            if (!ArcherTree) return 0f;
            // Rank times chance, capped at 100. With the default of 8 at rank 3, that is 24%.
            return Mathf.Min(100f, Per(_elementalChance, 8f) * ClassTalents.RankOf("ElementalArrows"));
        }
    }

    /// <summary>
    /// Steady Hand's percent less spread, for the local player only.
    /// </summary>
    internal static float AccuracyPercent(Character character)
    {
        // Other characters, a missing player and other classes all get 0. The result is rank times
        // percent with no cap of its own, so Bind's max of 45 holds it to 90% at rank 2.
        if (character == null || character != Player.m_localPlayer || !ArcherTree) return 0f;
        return Per(_steadyHand, 15f) * ClassTalents.RankOf("SteadyHand");
    }

    /// <summary>The mastery and bow damage, from the tree's own ranks.</summary>
    private static void Configure(SE_Stats effect)
    {
        // With no Bow Master ranks the skill type is set to None, so the status effect adds no
        // skill level.
        float skill = Per(_masterSkill, 3f) * ClassTalents.RankOf("BowMaster");
        effect.m_skillLevel = skill > 0f ? Skills.SkillType.Bows : Skills.SkillType.None;
        effect.m_skillLevelModifier = skill;

        // True Eye at rank 2 with the default of 5 gives eye 10, which makes the damage modifier
        // 1.1 and the tooltip read "Bow damage +10%". At rank 0 the modifier stays 1 and the
        // tooltip is empty.
        float eye = Per(_trueEye, 5f) * ClassTalents.RankOf("TrueEye");
        effect.m_modifyAttackSkill = eye > 0f ? Skills.SkillType.Bows : Skills.SkillType.None;
        effect.m_damageModifier = 1f + eye / 100f;
        effect.m_tooltip = eye > 0f ? L("Bow damage +" + N(eye) + "%", "Урон луков +" + N(eye) + "%") : string.Empty;
    }

    /// <summary>Creates the two stack effects once and adds the tree's texts.</summary>
    internal static void Register()
    {
        // The guard makes Register safe to call more than once and keeps both effects as single
        // shared templates.
        if (_step != null) return;
        _step = ScriptableObject.CreateInstance<TalentStackEffect>();
        _step.name = "SE_QUAVETO_LightStep";
        _step.m_name = "$quaveto_tal_lightstep";
        _step.m_icon = Abilities.LoadIcon("talent_light_step");
        _preyEffect = ScriptableObject.CreateInstance<TalentStackEffect>();
        _preyEffect.name = "SE_QUAVETO_TasteOfPrey";
        _preyEffect.m_name = "$quaveto_tal_prey";
        _preyEffect.m_icon = Abilities.LoadIcon("talent_prey");

        // Registers the stack names and the three abilities' texts for both languages.
        Shared.AddTexts(Texts);
    }

    /// <summary>A kill adds a charge to both stacks, by the player's ranks.</summary>
    private static void OnKill(Player player)
    {
        // Each kill recomputes the speed from the stack count that ClassTalents.Stack returns.
        // With rank 2, 3 charges and the default of 2%, that is 2 × 2 × 3 / 100 = 0.12.
        int stepRank = ClassTalents.RankOf("LightStep");
        if (stepRank > 0 && _step != null)
        {
            TalentStackEffect step = ClassTalents.Stack(player, _step, Per(_stepSeconds, 15f), StepStacks);
            if (step != null) step.m_speedModifier = Per(_stepSpeed, 2f) * stepRank * step.m_stacks / 100f;
        }
        int preyRank = ClassTalents.RankOf("TasteOfPrey");
        if (preyRank > 0 && _preyEffect != null)
        {
            // The same pattern as Light Step, but the effect raises Bows damage. With rank 2 and 3
            // charges at 2%, the modifier is 1.12.
            TalentStackEffect prey = ClassTalents.Stack(player, _preyEffect, Per(_preySeconds, 20f), PreyStacks);
            if (prey != null)
            {
                // Ties the damage modifier to the Bows skill, so the stacks affect only bow
                // attacks.
                prey.m_modifyAttackSkill = Skills.SkillType.Bows;
                prey.m_damageModifier = 1f + Per(_prey, 2f) * preyRank * prey.m_stacks / 100f;
            }
        }
    }

    /// <summary>The bow is the weapon carrying the Bows skill.</summary>
    private static bool HoldsBow(Player player)
    {
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        // A null weapon or null shared data counts as no bow.
        return weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Bows;
    }

    /// <summary>Whether the target carries an SE_Poison.</summary>
    private static bool IsPoisoned(Character target)
    {
        SEMan seMan = target.GetSEMan();
        if (seMan == null) return false;
        // Scans every active status effect and stops at the first poison. A target with no SEMan
        // counts as unpoisoned.
        foreach (StatusEffect status in seMan.GetStatusEffects())
        {
            if (status is SE_Poison) return true;
        }
        return false;
    }

    // The texts of the two stack effects and of the three abilities' names and descriptions.
    private static readonly (string Key, string English, string Russian)[] Texts =
    {
        ("quaveto_tal_lightstep", "Light Step", "Лёгкая поступь"),
        ("quaveto_tal_prey", "Taste of Prey", "Вкус добычи"),
        ("quaveto_ab_pinningarrow", "Pinning Arrow", "Пригвождающая стрела"),
        ("quaveto_ab_pinningarrow_desc", "The next fully drawn arrow deals 120% damage and pins the target in place for 1.5 s. Bosses and chieftains take the damage only.",
            "Следующая стрела с полным натяжением наносит 120% урона и пригвождает цель к месту на 1,5 с. Боссы и вожаки получают только урон."),
        ("quaveto_ab_odinsstorm", "Odin's Storm", "Буря Одина"),
        ("quaveto_ab_odinsstorm_desc", "Ultimate: 6 s, the bow draws 1.5 times as fast and every shot looses a fan of 5 arrows, 35% damage each.",
            "Ульта: 6 с лук натягивается в 1,5 раза быстрее, каждый выстрел — веер из 5 стрел по 35% урона."),
        ("quaveto_ab_ullrseye", "Ullr's Eye", "Око Улля"),
        ("quaveto_ab_ullrseye_desc", "Ultimate: 8 s, the bow draws 25% faster; every fully drawn arrow flies dead straight, four times as fast, with +50% damage.",
            "Ульта: 8 с лук натягивается на 25% быстрее; каждая стрела с полным натяжением летит идеально прямо, в 4 раза быстрее и с +50% урона."),
    };

    /// <summary>
    /// The draw: Light String and the two ultimates shorten it for the local
    /// player's bow.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
    private static class DrawPatch
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            // Leaves an undrawn bow (0) and a full draw (1) alone, so only a draw in progress is
            // sped up.
            if (__result <= 0f || __result >= 1f || __instance != Player.m_localPlayer) return;
            if (!ArcherTree) return;
            Player player = (Player)(object)__instance;
            if (!HoldsBow(player)) return;
            // Light String at rank 2 gives 1 − 0.16 = 0.84 and a speed of about 1.19, so a draw at
            // 0.5 reads as 0.595. The 0.2 floor caps the speed at 5 times.
            float speed = 1f / Mathf.Max(0.2f, 1f - Per(_lightString, 8f) * ClassTalents.RankOf("LightString") / 100f);
            speed *= OdinsStorm.DrawSpeed(player) * UllrsEye.DrawSpeed(player);
            // The threshold skips the write when nothing speeds the draw. The Min keeps the draw
            // from passing full.
            if (speed > 1.0001f) __result = Mathf.Min(1f, __result * speed);
        }
    }

    /// <summary>Second Wind: drawing a bow costs a share less stamina.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain))]
    private static class StaminaPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // Any item whose skill is Bows qualifies. This check does not look at who holds it.
            if (__result <= 0f || __instance?.m_shared == null || __instance.m_shared.m_skillType != Skills.SkillType.Bows) return;
            if (!ArcherTree) return;
            int rank = ClassTalents.RankOf("SecondWind");
            // Second Wind at rank 2 gives 1 − 0.30 = 0.7 times the drain. The 0.1 floor keeps at
            // least a tenth of the cost.
            if (rank > 0) __result *= Mathf.Max(0.1f, 1f - Per(_secondWind, 15f) * rank / 100f);
        }
    }

    /// <summary>
    /// The shot: Odin's Storm and Ullr's Eye shape it while they are on, and
    /// Arrow Whirl looses an extra fan every so many shots.
    /// </summary>
    [HarmonyPatch(typeof(global::Attack), nameof(global::Attack.Start))]
    private static class ShotPatch
    {
        /// <summary>
        /// Low priority runs this postfix after ones with the default priority.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(global::Attack __instance, bool __result, Humanoid character, ItemDrop.ItemData weapon, float attackDrawPercentage)
        {
            // Only successful bow attack starts by the local Archer go on.
            if (!__result || character == null || character != Player.m_localPlayer
                || weapon?.m_shared == null || weapon.m_shared.m_skillType != Skills.SkillType.Bows
                || !ArcherTree) return;
            Player player = (Player)(object)character;
            // An aimed arrow gets neither the storm's fan nor the whirl.
            bool aimed = ArmedArrow.Prepared == __instance;
            // Attacks that ArrowFan marks as its own fan are skipped, so a fan never triggers the
            // storm, Ullr's Eye or the whirl count.
            if (ArrowFan.IsFan(__instance)) return;
            // While Odin's Storm is on, it shapes every non-aimed shot and returns, so the whirl
            // neither fires nor counts during it.
            if (!aimed && OdinsStorm.Instance != null && OdinsStorm.Instance.IsOn(player))
            {
                OdinsStorm.Instance.Shape(__instance, player, weapon);
                return;
            }
            // Ullr's Eye takes a fully drawn shot before Arrow Whirl.
            if (UllrsEye.Instance != null && UllrsEye.Instance.IsOn(player) && attackDrawPercentage >= 0.999f)
            {
                UllrsEye.Instance.Shape(__instance, player, weapon, aimed);
                return;
            }
            // Aimed shots and players without Arrow Whirl leave the counter untouched.
            if (aimed || ClassTalents.RankOf("ArrowWhirl") <= 0) return;
            // The counter is one static value, not one per player. With WhirlEvery at 5, the fifth
            // counted shot fans out and resets it to 0.
            if (++_shots >= WhirlEvery)
            {
                _shots = 0;
                // The damage share is clamped to 0.05–3 even though the tooltip shows the
                // unclamped value.
                ArrowFan.Spread(__instance, WhirlArrows, Per(_whirlCone, 10f), Mathf.Clamp(_whirlDamage?.Value ?? 0.5f, 0.05f, 3f));
            }
        }
    }

    /// <summary>Poisoned Tips: adds a share of the arrow's damage as poison at setup.</summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class PoisonPatch
    {
        private static void Prefix(Character owner, HitData hitData, ItemDrop.ItemData item)
        {
            // Only arrows the local player fires from a Bows item go on.
            if (hitData == null || owner == null || owner != Player.m_localPlayer
                || item?.m_shared == null || item.m_shared.m_skillType != Skills.SkillType.Bows) return;
            if (!ArcherTree) return;
            // Random.value × 100 falls in 0–100, so a chance of 10 succeeds when the roll is below
            // 10. A chance of 0 never succeeds.
            if (ClassTalents.RankOf("PoisonTips") <= 0 || UnityEngine.Random.value * 100f >= Per(_poisonChance, 10f)) return;
            // Poison is added on top of the existing damage. An arrow with 50 combat damage and
            // the default share of 30 gains 15 poison.
            hitData.m_damage.m_poison += Abilities.CombatDamage(hitData.m_damage) * Per(_poisonShare, 30f) / 100f;
        }
    }

    /// <summary>Long Shot, and the two marks set on the hit for the target's side.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class MarkPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Player targets are skipped, so neither Long Shot nor the marks apply against
            // players.
            if (hit == null || hit.m_skill != Skills.SkillType.Bows || !ArcherTree || __instance == null || __instance.IsPlayer()) return;
            Player player = Player.m_localPlayer;
            if (player == null || hit.GetAttacker() != player) return;
            if (ClassTalents.RankOf("LongShot") > 0)
            {
                // Measured from the player's current position to the impact point, not from where
                // the arrow was loosed. Below the threshold, beyond is negative and the bonus is
                // skipped.
                float beyond = Vector3.Distance(player.transform.position, hit.m_point) - Per(_longFrom, 15f);
                float percent = Mathf.Min(Per(_longMost, 20f), beyond * Per(_longPerMeter, 1f));
                if (percent > 0f) hit.ApplyModifier(1f + percent / 100f);
            }
            // The marks only record that the ranks are owned. Whether the target is poisoned or
            // badly hurt is checked later, in TakePatch.
            if (ClassTalents.RankOf("Venom") > 0) hit.m_toolTier = (short)(hit.m_toolTier | VenomMark);
            if (ClassTalents.RankOf("WoundedPrey") > 0) hit.m_toolTier = (short)(hit.m_toolTier | WoundedMark);
        }
    }

    /// <summary>Venom in the Blood and Wounded Prey, read from the marks once before the damage.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class TakePatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // First priority runs this before other prefixes, so they and the game see the tool
            // tier with the marks already removed. Hits without marks pass untouched.
            if (hit == null || __instance == null || (hit.m_toolTier & (VenomMark | WoundedMark)) == 0) return;
            bool venom = (hit.m_toolTier & VenomMark) != 0;
            bool wounded = (hit.m_toolTier & WoundedMark) != 0;
            // Clearing both bits here means a hit carries its bonus only once and its original
            // tool tier is restored.
            hit.m_toolTier = (short)(hit.m_toolTier & ~(VenomMark | WoundedMark));
            float percent = 0f;
            if (venom && IsPoisoned(__instance)) percent += Per(_venom, 10f);
            // With the default of 30, a target at 25% health counts as badly hurt.
            if (wounded && __instance.GetHealthPercentage() * 100f < Per(_woundedHealth, 30f)) percent += Per(_wounded, 10f);
            // The bonuses add up rather than multiply. A poisoned target below the threshold, with
            // both defaults, takes 10 + 10 = 20% more, a factor of 1.2.
            if (percent > 0f) hit.ApplyModifier(1f + percent / 100f);
        }
    }
}

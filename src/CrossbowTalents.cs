/*
 * Builds the crossbowman's talent tree, binds its config, registers its status effects and patches
 * reload and damage so the ranks take effect. Build hands ClassTalents the nodes with their
 * descriptions, plus Configure, ExtraAdrenaline and OnKill delegates, which read the ranks and
 * config each time they run. Register runs once and creates the stacking kill buffs and the Napalm
 * effect; TakePatch needs the Napalm hash it stores. On a hit, MarkPatch on the attacker's side
 * sets bits in HitData.m_toolTier. TakePatch on the target's side reads those bits, clears them,
 * applies Napalm and Cold Blood, then raises fire damage on targets that carry the Napalm effect.
 * The static entries, _napalmHash and the _napalmReady timestamp are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO;

// The crossbowman's talent tree: the Fire and Frost lines, the class passives, and the patches that apply them.
internal static class CrossbowTalents
{
  /// <summary>
  /// Every entry below is bound under this one section, so they appear together in the config file.
  /// </summary>
  private const string Section = "Talents.Crossbowman";

  // Flags carried in HitData.m_toolTier: mark the target for Napalm and let Cold Blood add damage against a chilled target.
  private const short NapalmMark = 0x1000;
  /// <summary>
  /// The two marks are separate bits, so one hit can carry both and each can be tested and cleared
  /// on its own; TakePatch removes them on arrival, so code that runs after it sees the tool tier
  /// without them.
  /// </summary>
  private const short ColdBloodMark = 0x2000;

  // Hit type given to an ignited bolt.
  private const HitData.HitType IgnitedHit = (HitData.HitType)201;

  /// <summary>
  /// These stay null until Bind runs. Readers pass fallbacks equal to the bound defaults, so
  /// descriptions and effects still work before binding.
  /// </summary>
  private static ConfigEntry<float> _explosiveBlast, _explosiveFire;
  private static ConfigEntry<float> _fireHeat, _quickCock, _incendiaryChance, _incendiaryFire;
  private static ConfigEntry<float> _huntRegen, _huntSeconds;
  private static ConfigEntry<int> _huntStacks;
  private static ConfigEntry<float> _napalm, _napalmSeconds, _napalmCooldown;
  private static ConfigEntry<float> _frostShare, _chill, _steadyAim;
  /// <summary>
  /// Kept as text and parsed again on every read by IceArmorPerKill, so an edit applies without
  /// rebinding.
  /// </summary>
  private static ConfigEntry<string> _iceArmor;
  private static ConfigEntry<int> _iceStacks;
  private static ConfigEntry<float> _iceSeconds, _coldBlood;
  private static ConfigEntry<float> _marksmanDamage, _marksmanReload, _veteran, _masterSkill;

  /// <summary>
  /// Created in Register; _hunt also serves as the guard that keeps Register from running twice.
  /// </summary>
  private static TalentStackEffect _hunt, _iceArmorEffect;
  private static SE_Stats _napalmEffect;
  /// <summary>
  /// Zero until Register stores the effect's hash; TakePatch skips every Napalm step while it is
  /// zero.
  /// </summary>
  private static int _napalmHash;
  /// <summary>
  /// The Time.time at which Napalm may mark again. It is one value for the player rather than one
  /// per target, and it starts at 0, so the first qualifying hit marks.
  /// </summary>
  private static float _napalmReady;

  /// <summary>
  /// Chooses the language when called, so a description follows the current language setting rather
  /// than the one in use at build time.
  /// </summary>
  private static string L(string en, string ru) => Shared.IsRussian() ? ru : en;

  private static string N(float value) => Levels.Num(value);

  /// <summary>
  /// Descriptions are lambdas that take the rank and read config when shown; for example Heat of
  /// Fire at rank 2 with the default 5 shows +10%.
  /// </summary>
  internal static TalentTree Build(AbilityClass c, Ability explosive, Ability frost, Ability ricochet,
    Ability coldCalculation, Ability bomb, Ability piercing,
    Ability fireBarrage, Ability iceBarrage) => new()
  {
    Class = c,
    LeftEn = "Fire", LeftRu = "Огонь", RightEn = "Frost", RightRu = "Лёд",
    LeftColor = new Color32(232, 116, 60, 255), RightColor = new Color32(111, 180, 232, 255),
    NumbersEn = "With your crossbow now", NumbersRu = "С вашим арбалетом сейчас",
    Configure = Configure,

    // Veteran adds its ranks on top of the amulet's flat AdrenalinePerSecond.
    ExtraAdrenaline = () => Mathf.Max(0f, _veteran?.Value ?? 1f) * ClassTalents.RankOf("Veteran"),
    OnKill = OnKill,
    Nodes =
    {
      Act("L0", "ExplosiveBolt", explosive, TalentKind.Ability, _ => L(
        $"The prepared bolt bursts: {Pct(_explosiveBlast, 0.5f)}% of the bolt's damage as a blast and {Pct(_explosiveFire, 0.5f)}% as fire to every enemy in 3 m (the fire burns 6 s).",
        $"Подготовленный болт взрывается: {Pct(_explosiveBlast, 0.5f)}% урона болта взрывом и {Pct(_explosiveFire, 0.5f)}% огнём всем врагам в 3 м (огонь горит 6 с).")),
      Rune("L1", "FireHeat", 'ᚦ', 3, "Heat of Fire", "Жар огня", r =>
        L($"+{N(Per(_fireHeat, 5f) * r)}% Explosive Bolt damage.", $"+{N(Per(_fireHeat, 5f) * r)}% урона Разрывного болта.")),
      Rune("L2", "QuickCock", 'ᚱ', 2, "Quick Cocking", "Быстрый взвод", r =>
        L($"−{N(Per(_quickCock, 5f) * r)}% crossbow reload time.", $"−{N(Per(_quickCock, 5f) * r)}% времени перезарядки арбалета.")),
      Act("L3", "FireRicochet", ricochet, TalentKind.Ability, _ => Abilities.Localize(ricochet.Summary)),
      Rune("L4", "Incendiary", 'ᚲ', 1, "Incendiary Bolts", "Зажигательные болты", r =>
        L($"Each bolt has a {N(Per(_incendiaryChance, 10f))}% chance to set the target on fire without a blast: {N(Per(_incendiaryFire, 30f))}% of its damage as fire. It adds up with other fires.",
          $"Каждый болт с шансом {N(Per(_incendiaryChance, 10f))}% поджигает цель без взрыва: {N(Per(_incendiaryFire, 30f))}% его урона огнём. Складывается с другими огнями.")),
      Rune("L5", "HuntFervor", 'ᛊ', 2, "Thrill of the Hunt", "Азарт охоты", r =>
        L($"A kill gives a charge: +{N(Per(_huntRegen, 10f) * r)}% stamina regeneration per charge, up to {HuntStacks} charges. It lasts {N(Per(_huntSeconds, 20f))} s, every kill renews the time; the charges never drop one by one.",
          $"Убийство даёт заряд: +{N(Per(_huntRegen, 10f) * r)}% к восстановлению выносливости за каждый заряд, до {HuntStacks} зарядов. Держится {N(Per(_huntSeconds, 20f))} с, новое убийство обновляет время; заряды не пропадают по одному.")),
      Rune("L6", "Napalm", 'ᛚ', 1, "Napalm", "Напалм", _ =>
        L($"A hit lowers the target's fire resistance by {N(Per(_napalm, 10f))}% for {N(Per(_napalmSeconds, 5f))} s; no more than once every {N(Per(_napalmCooldown, 12f))} s.",
          $"Попадание снижает сопротивление цели огню на {N(Per(_napalm, 10f))}% на {N(Per(_napalmSeconds, 5f))} с; не чаще раза в {N(Per(_napalmCooldown, 12f))} с.")),
      Act("L7", "FireBarrage", fireBarrage, TalentKind.Ult, _ => Abilities.Localize(fireBarrage.Summary)),

      Act("R0", "FrostBolt", frost, TalentKind.Ability, _ => L(
        $"The prepared bolt deals {Pct(_frostShare, 1.3f)}% of its damage, all of it as frost, and slows the target.",
        $"Подготовленный болт наносит {Pct(_frostShare, 1.3f)}% своего урона, весь урон — холодом, и замедляет цель.")),
      Rune("R1", "Chill", 'ᛁ', 3, "Bitter Cold", "Стужа", r =>
        L($"+{N(Per(_chill, 5f) * r)}% Frost Bolt damage.", $"+{N(Per(_chill, 5f) * r)}% урона Ледяного болта.")),
      Rune("R2", "LongFrost", 'ᛃ', 2, "Lasting Frost", "Долгий мороз", r =>
        L($"Frost Bolt slows {r} s longer.", $"Ледяной болт замедляет на {r} с дольше.")),
      Act("R3", "ColdCalculation", coldCalculation, TalentKind.Ability, _ => Abilities.Localize(coldCalculation.Summary)),
      Rune("R4", "SteadyAim", 'ᛉ', 2, "Steady Aim", "Твёрдый прицел", r =>
        L($"+{N(Per(_steadyAim, 5f) * r)}% crossbow damage.", $"+{N(Per(_steadyAim, 5f) * r)}% урона арбалетов.")),
      Rune("R5", "IceArmor", 'ᛇ', 2, "Ice Armor", "Ледяная броня", r =>
        L($"Every kill: +{N(IceArmorPerKill(r))} armor (more in later biomes and with upgraded gear, like the armor itself), up to {IceStacks} kills. It lasts {N(Per(_iceSeconds, 30f))} s, a new kill renews the time.",
          $"За каждое убийство +{N(IceArmorPerKill(r))} брони (в дальних биомах и с улучшенными вещами больше, как сама броня), до {IceStacks} убийств. Держится {N(Per(_iceSeconds, 30f))} с, новое убийство обновляет время.")),
      Rune("R6", "ColdBlood", 'ᛜ', 1, "Cold Blood", "Хладнокровие", _ =>
        L($"+{N(Per(_coldBlood, 10f))}% damage to slowed and frozen targets.",
          $"+{N(Per(_coldBlood, 10f))}% урона по замедленным и замершим целям.")),
      Act("R7", "IceBarrage", iceBarrage, TalentKind.Ult, _ => Abilities.Localize(iceBarrage.Summary)),

      new TalentNode
      {
        Id = "C0", Key = "Marksman", Kind = TalentKind.Rune, Rune = 'ᛗ',
        Max = 3, ClassPassive = true, NameEn = "Marksman", NameRu = "Меткий стрелок",
        Describe = r => L(
          $"Class passive: +{N(Per(_marksmanDamage, 2f) * r)}% crossbow damage and −{N(Per(_marksmanReload, 2f) * r)}% reload time.",
          $"Пассивка класса: +{N(Per(_marksmanDamage, 2f) * r)}% урона арбалетов и −{N(Per(_marksmanReload, 2f) * r)}% времени перезарядки.")
      },
      new TalentNode
      {
        Id = "C1", Key = "Veteran", Kind = TalentKind.Rune, Rune = 'ᛖ', Max = 2, After = "C0",
        NameEn = "Veteran", NameRu = "Ветеранство",
        Describe = r => L(
          $"+{N(Per(_veteran, 1f) * r)} adrenaline a second on top of the amulet's.",
          $"+{N(Per(_veteran, 1f) * r)} ед. адреналина в секунду сверх амулета.")
      },
      new TalentNode
      {
        Id = "C2", Key = "CrossbowMaster", Kind = TalentKind.Rune, Rune = 'ᛟ', Max = 5, After = "C1",
        NameEn = "Crossbow Master", NameRu = "Мастер арбалета",
        Describe = r => L(
          $"+{N(Per(_masterSkill, 2f) * r)} to the Crossbows skill.",
          $"+{N(Per(_masterSkill, 2f) * r)} к навыку «Арбалеты».")
      },
      Act("C3", "FireBomb", bomb, TalentKind.Ability, _ => Abilities.Localize(bomb.Summary)),

      Act("C5", "PiercingBolt", piercing, TalentKind.Ability, _ => Abilities.Localize(piercing.Summary))
    }
  };

  /// <summary>
  /// Ability nodes always have one rank and set no names of their own, unlike Rune nodes.
  /// </summary>
  private static TalentNode Act(string id, string key, Ability ability, TalentKind kind, Func<int, string> describe) =>
    new() { Id = id, Key = key, Ability = ability, Kind = kind, Max = 1, Describe = describe };

  /// <summary>
  /// Rune nodes carry a glyph and their own rank cap, and they take their display names from the
  /// two strings given.
  /// </summary>
  private static TalentNode Rune(string id, string key, char rune, int max, string en, string ru, Func<int, string> describe) =>
    new() { Id = id, Key = key, Kind = TalentKind.Rune, Rune = rune, Max = max, NameEn = en, NameRu = ru, Describe = describe };

  /// <summary>
  /// A null entry gives the fallback and a negative value is raised to 0, so a config value of -3
  /// counts as 0.
  /// </summary>
  private static float Per(ConfigEntry<float> entry, float fallback) => Mathf.Max(0f, entry?.Value ?? fallback);

  /// <summary>
  /// Turns a share into a percent: the default 0.5 shows as 50 and 1.3 as 130.
  /// </summary>
  private static string Pct(ConfigEntry<float> share, float fallback) => N(Mathf.Max(0f, share?.Value ?? fallback) * 100f);

  internal static void Bind(ConfigFile config)
  {
    // Each bind increments this counter, including the int and string entries bound directly, so
    // the entries keep the order written here.
    int order = 1;
    // Binds a float in the range 0 to max, with a description that joins both languages.
    ConfigEntry<float> F(string key, float value, string en, string ru, float max) => config.BindConfig(Section,
      key, value, "EN: " + en + " RU: " + ru, true, order++, new AcceptableValueRange<float>(0f, max));

    _explosiveBlast = F("ExplosiveBoltBlast", 0.5f,
      "Explosive Bolt with talents: share of the bolt's damage dealt as the blast to everyone in it.",
      "Разрывной болт с талантами: доля урона болта, которую взрыв наносит всем в нём.", 5f);
    _explosiveFire = F("ExplosiveBoltFire", 0.5f,
      "Explosive Bolt with talents: fire as a share of the bolt's damage, burned over the burn time.",
      "Разрывной болт с талантами: огонь в долях урона болта, сгорает за время горения.", 5f);
    _fireHeat = F("FireHeatPercent", 5f, "Heat of Fire: percent more Explosive Bolt damage per rank.",
      "Жар огня: на сколько процентов больше урон Разрывного болта за ранг.", 100f);
    _quickCock = F("QuickCockingPercent", 5f, "Quick Cocking: percent shorter reload per rank.",
      "Быстрый взвод: на сколько процентов короче перезарядка за ранг.", 30f);
    _incendiaryChance = F("IncendiaryChance", 10f, "Incendiary Bolts: percent chance that a bolt sets the target on fire.",
      "Зажигательные болты: шанс в процентах, что болт подожжёт цель.", 100f);
    _incendiaryFire = F("IncendiaryFirePercent", 30f,
      "Incendiary Bolts: fire as a percent of the bolt's damage.",
      "Зажигательные болты: огонь в процентах от урона болта.", 300f);
    _huntRegen = F("HuntRegenPercent", 10f,
      "Thrill of the Hunt: percent more stamina regeneration per charge and rank.",
      "Азарт охоты: на сколько процентов быстрее восстановление выносливости за заряд и ранг.", 100f);
    // Bound directly because F only handles floats; HuntStacks clamps it to 1..20 again when
    // reading.
    _huntStacks = config.BindConfig(Section, "HuntCharges", 3,
      "EN: Thrill of the Hunt: most charges. RU: Азарт охоты: наибольшее число зарядов.",
      true, order++, new AcceptableValueRange<int>(1, 20));
    _huntSeconds = F("HuntSeconds", 20f, "Thrill of the Hunt: seconds the charges last after the last kill.",
      "Азарт охоты: сколько секунд держатся заряды после последнего убийства.", 300f);
    _napalm = F("NapalmPercent", 10f, "Napalm: percent more fire damage the marked target takes.",
      "Напалм: на сколько процентов больше урона огнём получает отмеченная цель.", 200f);
    // Register reads this only once, into the effect's m_ttl, so a changed value does not reach
    // the existing effect; the description says a restart is needed.
    _napalmSeconds = F("NapalmSeconds", 5f, "Napalm: seconds the mark lasts. Takes effect after a restart.",
      "Напалм: сколько секунд держится метка. Действует после перезапуска.", 60f);
    _napalmCooldown = F("NapalmCooldown", 12f, "Napalm: seconds before it can mark again.",
      "Напалм: через сколько секунд можно отметить снова.", 300f);
    _frostShare = F("FrostBoltShare", 1.3f, "Frost Bolt with talents: its damage as a share of the bolt's, all of it frost.",
      "Ледяной болт с талантами: его урон в долях урона болта, весь холодом.", 10f);
    _chill = F("BitterColdPercent", 5f, "Bitter Cold: percent more Frost Bolt damage per rank.",
      "Стужа: на сколько процентов больше урон Ледяного болта за ранг.", 100f);
    _steadyAim = F("SteadyAimPercent", 5f, "Steady Aim: percent more crossbow damage per rank.",
      "Твёрдый прицел: на сколько процентов больше урон арбалетов за ранг.", 100f);
    // A string with no range check. IceArmorPerKill maps its first value to rank 1 and its second
    // to rank 2.
    _iceArmor = config.BindConfig(Section, "IceArmorPerKill", "10, 15",
      "EN: Ice Armor: armor per kill at rank 1 and rank 2, comma separated, in the Meadows; it grows with the amulet's biome and the gear's level like Bulwark's armor. RU: Ледяная броня: броня за убийство на 1-м и 2-м ранге, через запятую, на Лугах; растёт с биомом амулета и уровнем вещей, как броня Твердыни.",
      true, order++);
    _iceStacks = config.BindConfig(Section, "IceArmorKills", 5,
      "EN: Ice Armor: most kills that add up. RU: Ледяная броня: сколько убийств складывается.",
      true, order++, new AcceptableValueRange<int>(1, 20));
    _iceSeconds = F("IceArmorSeconds", 30f, "Ice Armor: seconds the armor lasts after the last kill.",
      "Ледяная броня: сколько секунд держится броня после последнего убийства.", 300f);
    _coldBlood = F("ColdBloodPercent", 10f,
      "Cold Blood: percent more damage to slowed and frozen targets.",
      "Хладнокровие: на сколько процентов больше урон по замедленным и замершим целям.", 100f);
    _marksmanDamage = F("MarksmanDamagePercent", 2f, "Marksman: percent more crossbow damage per rank.",
      "Меткий стрелок: на сколько процентов больше урон арбалетов за ранг.", 50f);
    _marksmanReload = F("MarksmanReloadPercent", 2f, "Marksman: percent shorter reload per rank.",
      "Меткий стрелок: на сколько процентов короче перезарядка за ранг.", 30f);
    _veteran = F("VeteranAdrenaline", 1f,
      "Veteran: adrenaline a second per rank, on top of [Talents] AdrenalinePerSecond.",
      "Ветеранство: адреналина в секунду за ранг сверх [Talents] AdrenalinePerSecond.", 20f);
    _masterSkill = F("CrossbowMasterSkill", 2f, "Crossbow Master: Crossbows skill per rank.",
      "Мастер арбалета: навыка «Арбалеты» за ранг.", 20f);

    // Shared.ForceOnce receives these four entries with the same defaults they were bound with,
    // plus a tag string.
    Shared.ForceOnce(_explosiveBlast, 0.5f, "2.0.66");
    Shared.ForceOnce(_explosiveFire, 0.5f, "2.0.66");
    Shared.ForceOnce(_frostShare, 1.3f, "2.0.66");
    Shared.ForceOnce(_incendiaryChance, 10f, "2.0.66");

    // Configure reads these three entries, so changing any of them calls ClassTalents.ForgetCache.
    // The reload entries need no handler, because ReloadPercent reads them on every reload query.
    EventHandler dirty = (_, _) => ClassTalents.ForgetCache();
    _marksmanDamage.SettingChanged += dirty;
    _steadyAim.SettingChanged += dirty;
    _masterSkill.SettingChanged += dirty;
  }

  /// <summary>
  /// The config range is applied again here, and 3 is used while the entry is unbound.
  /// </summary>
  private static int HuntStacks => Mathf.Clamp(_huntStacks?.Value ?? 3, 1, 20);

  private static int IceStacks => Mathf.Clamp(_iceStacks?.Value ?? 5, 1, 20);

  // Armor per kill at the given rank, from the configured list.
  private static float IceArmorPerKill(int rank)
  {
    // If parsing yields null, the default pair for rank 1 and rank 2 is used.
    float[] values = AbilityClass.Parse(_iceArmor?.Value) ?? [10f, 15f];
    // Rank 0 gives no armor, and a rank past the end of the list uses its last value; for example
    // "10, 15" gives 15 at rank 2, and "12" alone gives 12 at rank 2.
    return rank <= 0 ? 0f : values[Mathf.Clamp(rank - 1, 0, values.Length - 1)];
  }

  // The burst's blast and fire, scaled by Heat of Fire.
  internal static void ExplosiveShares(out float blast, out float fire)
  {
    // With Heat of Fire at rank 3 and 5% per rank the scale is 1.15, so the default blast share of
    // 0.5 becomes 0.575.
    float scale = 1f + Per(_fireHeat, 5f) * ClassTalents.RankOf("FireHeat") / 100f;
    blast = Mathf.Max(0f, _explosiveBlast?.Value ?? 0.5f) * scale;
    fire = Mathf.Max(0f, _explosiveFire?.Value ?? 0.5f) * scale;
  }

  // Frost Bolt's share, raised by Bitter Cold.
  internal static float FrostShare => Mathf.Max(0f, _frostShare?.Value ?? 1.3f) *
    (1f + Per(_chill, 5f) * ClassTalents.RankOf("Chill") / 100f);

  // Lasting Frost: seconds added to the slow.
  internal static int LongFrost => ClassTalents.RankOf("LongFrost");

  /// <summary>
  /// Fills the class's SE_Stats from the current ranks. Passing 0 rather than leaving the fields
  /// alone matters, because the same effect is written again when ranks change.
  /// </summary>
  private static void Configure(SE_Stats effect)
  {
    // For example, Crossbow Master at rank 5 with 2 per rank adds 10 to Crossbows. At 0 the skill
    // type is None, so no skill is raised.
    float master = Per(_masterSkill, 2f) * ClassTalents.RankOf("CrossbowMaster");
    effect.m_skillLevel = master > 0f ? Skills.SkillType.Crossbows : Skills.SkillType.None;
    effect.m_skillLevelModifier = master;

    // Marksman and Steady Aim add together: Marksman at rank 3 (6%) plus Steady Aim at rank 2
    // (10%) gives 16%, which sets a damage modifier of 1.16.
    float damage = Per(_marksmanDamage, 2f) * ClassTalents.RankOf("Marksman") +
      Per(_steadyAim, 5f) * ClassTalents.RankOf("SteadyAim");
    effect.m_modifyAttackSkill = damage > 0f ? Skills.SkillType.Crossbows : Skills.SkillType.None;
    effect.m_damageModifier = 1f + damage / 100f;
    // With no bonus, the tooltip is empty rather than showing +0%.
    effect.m_tooltip = damage > 0f ? L($"Crossbow damage +{N(damage)}%", $"Урон арбалетов +{N(damage)}%") : string.Empty;
  }

  // Whether the active tree is the crossbowman's.
  private static bool CrossbowTree => ClassTalents.Active?.Class?.Id == "Crossbowman";

  // Percent taken off the crossbow reload time.
  private static float ReloadPercent => CrossbowTree
    ? Per(_quickCock, 5f) * ClassTalents.RankOf("QuickCock") + Per(_marksmanReload, 2f) * ClassTalents.RankOf("Marksman")
    : 0f;

  /// <summary>
  /// Needs to run after Bind for the Napalm duration to come from config; before that, the fallback
  /// of 5 s is used.
  /// </summary>
  internal static void Register()
  {
    // The Unity bool check is true only for a live object, so a second call returns before
    // creating duplicates.
    if (_hunt)
      return;

    _hunt = ScriptableObject.CreateInstance<TalentStackEffect>();
    _hunt.name = "SE_QUAVETO_HuntFervor";
    _hunt.m_name = "$quaveto_tal_hunt";
    _hunt.m_icon = Abilities.LoadIcon("talent_hunt_fervor");

    _iceArmorEffect = ScriptableObject.CreateInstance<TalentStackEffect>();
    _iceArmorEffect.name = "SE_QUAVETO_IceArmor";
    _iceArmorEffect.m_name = "$quaveto_tal_icearmor";
    _iceArmorEffect.m_icon = Abilities.LoadIcon("talent_ice_armor");

    // Napalm is the only effect added through ItemManager, because TakePatch applies it to targets
    // by hash; the two stack effects are handed to ClassTalents.Stack as objects.
    _napalmEffect = ScriptableObject.CreateInstance<SE_Stats>();
    _napalmEffect.name = "SE_QUAVETO_Napalm";
    _napalmEffect.m_name = "$quaveto_tal_napalm";
    _napalmEffect.m_icon = Abilities.LoadIcon("talent_napalm");
    // Read only here, which is why NapalmSeconds needs a restart.
    _napalmEffect.m_ttl = Per(_napalmSeconds, 5f);
    ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(_napalmEffect, false));
    // Cached so TakePatch can look the effect up on any target without recomputing the hash.
    _napalmHash = _napalmEffect.NameHash();

    // Registers the key, English and Russian triples from Texts.
    Shared.AddTexts(Texts);
  }

  // A kill feeds Thrill of the Hunt and the armor.
  private static void OnKill(Player player)
  {
    int hunt = ClassTalents.RankOf("HuntFervor");
    // The effect check keeps a kill before Register runs from reaching ClassTalents.Stack with a
    // null effect.
    if (hunt > 0 && _hunt)
    {
      // ClassTalents.Stack receives the duration and the charge cap; the m_stacks of the effect it
      // returns then sets the bonus.
      TalentStackEffect st = ClassTalents.Stack(player, _hunt, Per(_huntSeconds, 20f), HuntStacks);
      // The bonus is recomputed from the current charge count on every kill; for example rank 2
      // with 3 charges at 10% gives 1 + 10·2·3/100 = 1.6.
      if (st)
        st.m_staminaRegenMultiplier = 1f + Per(_huntRegen, 10f) * hunt * st.m_stacks / 100f;
    }

    int rank = ClassTalents.RankOf("IceArmor");
    if (rank <= 0 || !_iceArmorEffect)
      return;

    // Ice Armor stacks on its own, separately from the hunt charges, with its own duration and
    // cap.
    TalentStackEffect armor = ClassTalents.Stack(player, _iceArmorEffect, Per(_iceSeconds, 30f), IceStacks);
    // For example, rank 2 (15 per kill) with 3 kills and an ArmorScale of 1 gives 45 armor,
    // rounded to a whole number.
    if (armor)
      armor.m_addArmor = Mathf.Round(IceArmorPerKill(rank) * armor.m_stacks * ClassTalents.ArmorScale(player));
  }

  // Whether the target is slowed or frozen, whoever slowed it.
  internal static bool IsChilled(Character target)
  {
    // A missing target or one without a SEMan counts as not chilled.
    SEMan seman = target ? target.GetSEMan() : null;
    if (seman == null)
      return false;
    // Only the type of each effect is checked, so a slow from any source counts, and the first
    // match ends the search.
    foreach (StatusEffect effect in seman.GetStatusEffects())
      if (effect is SE_Frost or FreezeEffect or SnareEffect)
        return true;
    return false;
  }

  // Incendiary Bolts: by chance the bolt burns a share of its damage and gets its own hit type.
  internal static void MaybeIgnite(Projectile bolt)
  {
    // The check leaves early if the crossbow tree is not active, the rune is not taken, or the
    // roll misses. A chance of 10 lets through rolls below 10 out of 100, and a chance of 0 never
    // ignites.
    if (!CrossbowTree || ClassTalents.RankOf("Incendiary") <= 0 || UnityEngine.Random.value * 100f >= Per(_incendiaryChance, 10f))
      return;

    // The fire is added on top of any fire already on the bolt; for example 100 combat damage at
    // 30% adds 30 fire.
    bolt.m_damage.m_fire += Abilities.CombatDamage(bolt.m_damage) * Per(_incendiaryFire, 30f) / 100f;
    // Only an unset hit type or a plain player hit is replaced, so a hit type set by another
    // ability is kept.
    if (bolt.m_hitType is HitData.HitType.Undefined or HitData.HitType.PlayerHit)
      bolt.m_hitType = IgnitedHit;
  }

  /// <summary>
  /// Localization entries as key, English, Russian. They include the status effect names used in
  /// Register and the ability summaries shown in the tree.
  /// </summary>
  private static readonly (string, string, string)[] Texts =
  [
    ("quaveto_tal_hunt", "Thrill of the Hunt", "Азарт охоты"),
    ("quaveto_tal_icearmor", "Ice Armor", "Ледяная броня"),
    ("quaveto_tal_napalm", "Napalm", "Напалм"),
    ("quaveto_ab_firericochet", "Ricochet", "Рикошет"),
    ("quaveto_ab_firericochet_desc",
      "The prepared bolt bounces off its target into the two nearest enemies within 8 m: 60% of its damage and fire.",
      "Подготовленный болт отскакивает от цели в двух ближайших врагов в 8 м: 60% урона и поджог."),
    ("quaveto_ab_coldcalculation", "Cold Calculation", "Холодный расчёт"),
    ("quaveto_ab_coldcalculation_desc",
      "The prepared bolt deals +130% damage as frost. 2 s later the target freezes for 4 s, and a frost wave of 5 m deals 50% of the bolt as frost to the enemies around and holds them 1 s. Bosses and chieftains are only slowed.",
      "Подготовленный болт наносит +130% урона холодом. Через 2 с цель замирает на 4 с, а волна мороза в 5 м наносит врагам рядом 50% урона болта холодом и держит их 1 с. Боссы и вожаки только замедляются."),
    ("quaveto_ab_firebomb", "Fire Grenade", "Огненная граната"),
    ("quaveto_ab_firebomb_desc",
      "Throws a grenade in an arc. It bursts in 4 m, and every enemy in it burns for 4 s.",
      "Бросок гранаты по дуге. Взрыв в 4 м, все враги в нём горят 4 с."),
    ("quaveto_ab_piercingbolt", "Armor-Piercing Bolt", "Бронебойный болт"),
    ("quaveto_ab_piercingbolt_desc",
      "The prepared bolt ignores the target's resistances: 100% damage even to those who resist it. Immunity still holds.",
      "Подготовленный болт не замечает сопротивлений цели: 100% урона даже тем, кто к нему устойчив. Неуязвимость не пробивает."),
    ("quaveto_ab_firebarrage", "Fire Barrage", "Огненный шквал"),
    ("quaveto_ab_firebarrage_desc", "Ultimate: 5 s of fast shooting without reloading; every bolt bursts like Explosive Bolt.",
      "Ульта: 5 с быстрой стрельбы без перезарядки; каждый болт взрывается, как Разрывной болт."),
    ("quaveto_ab_icebarrage", "Ice Barrage", "Ледяной шквал"),
    ("quaveto_ab_icebarrage_desc", "Ultimate: 5 s of fast shooting without reloading; every bolt hits like Frost Bolt.",
      "Ульта: 5 с быстрой стрельбы без перезарядки; каждый болт бьёт, как Ледяной болт."),
    ("se_quaveto_freeze", "Frozen", "Заморожен")
  ];

  // Crossbow reload time comes from ItemData.GetWeaponLoadingTime.
  [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
  private static class ReloadPatch
  {
    /// <summary>
    /// Scales the loading time after the game has computed it.
    /// </summary>
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
      // Only crossbows whose attack needs a reload are affected; any other item keeps its time
      // unchanged.
      if (__instance?.m_shared == null || __instance.m_shared.m_skillType != Skills.SkillType.Crossbows ||
          !__instance.m_shared.m_attack.m_requiresReload)
        return;
      // ReloadPercent is 0 unless the crossbow tree is active. Otherwise it sums Quick Cocking and
      // Marksman from live config.
      float percent = CrossbowTalents.ReloadPercent;
      // The floor of 0.1 keeps at least a tenth of the reload. For example, Quick Cocking at rank
      // 2 (10%) plus Marksman at rank 3 (6%) gives ×0.84, while the config ranges allow sums over
      // 100%, which then stop at ×0.1.
      if (percent > 0f)
        __result *= Mathf.Max(0.1f, 1f - percent / 100f);
    }
  }

  // From the attacker's hand: Napalm and Cold Blood ride along in the hit until it lands.
  [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
  private static class MarkPatch
  {
    /// <summary>
    /// Runs on the dealing side, where the local player's ranks are known, and writes them into the
    /// hit so they reach the target's handler.
    /// </summary>
    private static void Prefix(Character __instance, HitData hit)
    {
      // Only crossbow hits, only while the crossbow tree is active, and never against players.
      if (hit == null || hit.m_skill != Skills.SkillType.Crossbows || !CrossbowTalents.CrossbowTree ||
          !__instance || __instance.IsPlayer())
        return;
      // Ranks belong to the local player, so only that player's own hits are marked.
      Player player = Player.m_localPlayer;
      if (!player || hit.GetAttacker() != player)
        return;

      // Cold Blood only marks here; whether the target is chilled is checked on arrival in
      // TakePatch.
      if (ClassTalents.RankOf("ColdBlood") > 0)
        hit.m_toolTier |= ColdBloodMark;
      // The cooldown starts when the mark is set, not when the hit lands. With 12 s, a mark at
      // t=100 allows the next at t=112 or later, even on another target.
      if (ClassTalents.RankOf("Napalm") > 0 && Time.time >= CrossbowTalents._napalmReady)
      {
        CrossbowTalents._napalmReady = Time.time + CrossbowTalents.Per(CrossbowTalents._napalmCooldown, 12f);
        hit.m_toolTier |= NapalmMark;
      }
    }
  }

  // From the target's hand, before anything sees the hit: a chilled target is hit harder, and the mark makes fire hurt more.
  [HarmonyPatch(typeof(Character), "RPC_Damage")]
  private static class TakePatch
  {
    /// <summary>
    /// Priority First lets this prefix strip the bits before other prefixes on RPC_Damage read
    /// m_toolTier.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Character __instance, HitData hit)
    {
      if (hit == null || !__instance)
        return;

      // Hits without either bit skip straight to the fire check below.
      if ((hit.m_toolTier & (NapalmMark | ColdBloodMark)) != 0)
      {
        bool napalm = (hit.m_toolTier & NapalmMark) != 0;
        bool chilled = (hit.m_toolTier & ColdBloodMark) != 0;
        // The mask is computed in int, so the result is cast back to short.
        hit.m_toolTier = (short)(hit.m_toolTier & ~(NapalmMark | ColdBloodMark));

        // The target gets the Napalm status effect; its length is the m_ttl set in Register.
        if (napalm && CrossbowTalents._napalmHash != 0)
          __instance.GetSEMan()?.AddStatusEffect(CrossbowTalents._napalmHash, true);
        // The chill test runs on the target itself, and ApplyModifier scales the whole hit; at the
        // default 10% that is ×1.1.
        if (chilled && CrossbowTalents.IsChilled(__instance))
          hit.ApplyModifier(1f + CrossbowTalents.Per(CrossbowTalents._coldBlood, 10f) / 100f);
      }

      // This check applies to fire from any source on a target carrying the Napalm effect, and it
      // runs after the mark is added above. For example, 30 fire at 10% becomes 33.
      if (hit.m_damage.m_fire > 0f && CrossbowTalents._napalmHash != 0 &&
          __instance.GetSEMan() is { } seman && seman.HaveStatusEffect(CrossbowTalents._napalmHash))
        hit.m_damage.m_fire *= 1f + CrossbowTalents.Per(CrossbowTalents._napalm, 10f) / 100f;
    }
  }
}

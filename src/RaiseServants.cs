/*
 * Defines the servant-raising ability and the configured numbers that shape every blood servant:
 * base health, a share of the mage's health, damage percent, attack pace, stars and teleport
 * distance. BindExtra registers this instance with BloodServants as its source of numbers, binds
 * the entries, and mirrors the staffless damage percent into MageNumbers. Register prepares the
 * servant prefabs and the taunt. Activate raises the dead through BloodServants.Cast, and Numbers
 * builds the tooltip text from BloodServants.Stats at full strength.
 */
using System;
using BepInEx.Configuration;
using JetBrains.Annotations;
using UnityEngine;

namespace QUAVETO;

internal sealed class RaiseServants : Ability
{
    /// <summary>
    /// Getters use the default until BindExtra binds the entry. Most set only a floor here; the
    /// upper limit comes from the entry's accepted range.
    /// </summary>
    internal float SwordBaseHealth => Mathf.Max(1f, _swordHealth?.Value ?? 2500f);

    internal float ArcherBaseHealth => Mathf.Max(1f, _archerHealth?.Value ?? 2500f);

    /// <summary>
    /// 0 means servants get no share of the mage's health.
    /// </summary>
    internal float PlayerHealthPercent => Mathf.Max(0f, _playerHealth?.Value ?? 0f);

    internal float SwordDamagePercent => Mathf.Max(1f, _swordDamage?.Value ?? 100f);

    internal float ArcherDamagePercent => Mathf.Max(1f, _archerDamage?.Value ?? 100f);

    internal float StarPercent => Mathf.Max(0f, _starPercent?.Value ?? 15f);

    /// <summary>
    /// Clamped to 0.3–10 s like its entry; Numbers divides it by the frenzy pace.
    /// </summary>
    internal float SwordAttackInterval => Mathf.Clamp(_swordInterval?.Value ?? 1.3f, 0.3f, 10f);

    internal float ArcherAttackInterval => Mathf.Clamp(_archerInterval?.Value ?? 1.5f, 0.3f, 10f);

    internal float SkillPerStar => Mathf.Max(0f, _skillPerStar?.Value ?? 20f);

    /// <summary>
    /// Clamped to 0–15 like its entry.
    /// </summary>
    internal int MostStars => Mathf.Clamp(_mostStars?.Value ?? 5, 0, 15);

    internal float TeleportDistance => Mathf.Clamp(_teleport?.Value ?? 70f, 15f, 200f);

    [UsedImplicitly]
    private ConfigEntry<float>? _swordHealth;

    [UsedImplicitly]
    private ConfigEntry<float>? _archerHealth;

    [UsedImplicitly]
    private ConfigEntry<float>? _playerHealth;

    [UsedImplicitly]
    private ConfigEntry<float>? _swordDamage;

    [UsedImplicitly]
    private ConfigEntry<float>? _archerDamage;

    /// <summary>
    /// Has no getter: its value reaches other code only through MageNumbers.StafflessPercent.
    /// </summary>
    [UsedImplicitly]
    private ConfigEntry<float>? _staffless;

    [UsedImplicitly]
    private ConfigEntry<float>? _skillPerStar;

    [UsedImplicitly]
    private ConfigEntry<int>? _mostStars;

    [UsedImplicitly]
    private ConfigEntry<float>? _starPercent;

    [UsedImplicitly]
    private ConfigEntry<float>? _swordInterval;

    [UsedImplicitly]
    private ConfigEntry<float>? _archerInterval;

    [UsedImplicitly]
    private ConfigEntry<float>? _teleport;

    internal RaiseServants() : base("RaiseServants", "ability_raise_servants") { }

    protected override float DefaultCost => 50f;

    protected override float DefaultCooldown => 10f;

    protected override string English => "Raise Servants";

    protected override string Russian => "Призыв прислужников";

    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
        // Set first, so BloodServants reads its numbers from this instance from here on.
        BloodServants.Numbers = this;
        // order is incremented after each entry, so entries get consecutive order values in the
        // sequence they are bound.
        _swordHealth = config.BindConfig(section, "ServantSwordBaseHealth", 2500f,
            "EN: The swordsman's own health before the stars (ServantStarPercent) and Strong Bonds. RU: Собственное здоровье мечника до звёзд (ServantStarPercent) и Крепких уз.",
            true, order++, new AcceptableValueRange<float>(1f, 100000f));
        _archerHealth = config.BindConfig(section, "ServantArcherBaseHealth", 2500f,
            "EN: The archer's own health before the stars and Strong Bonds. RU: Собственное здоровье лучника до звёзд и Крепких уз.",
            true, order++, new AcceptableValueRange<float>(1f, 100000f));
        _playerHealth = config.BindConfig(section, "ServantPlayerHealthPercent", 0f,
            "EN: Percent of the mage's maximum health each servant gets on top of its own (0 = none). RU: Сколько процентов наибольшего здоровья мага каждый прислужник получает сверх своего (0 — нисколько).",
            true, order++, new AcceptableValueRange<float>(0f, 1000f));
        _swordDamage = config.BindConfig(section, "ServantSwordDamagePercent", 100f,
            "EN: The swordsman's blow in percent of the mage's weapon damage (the staff in hand as its tooltip shows it x the amulet's level; see StafflessDamagePercent), before the stars and Strong Bonds. RU: Удар мечника в процентах от урона оружия мага (посох в руках, как в его подсказке, x уровень амулета; см. StafflessDamagePercent), до звёзд и Крепких уз.",
            true, order++, new AcceptableValueRange<float>(1f, 2000f));
        _archerDamage = config.BindConfig(section, "ServantArcherDamagePercent", 100f,
            "EN: The archer's arrow in percent of the mage's weapon damage. RU: Стрела лучника в процентах от урона оружия мага.",
            true, order++, new AcceptableValueRange<float>(1f, 2000f));
        _swordInterval = config.BindConfig(section, "ServantSwordAttackInterval", 1.3f,
            "EN: Seconds between two attacks of the swordsman (Berserk shortens them). RU: Через сколько секунд мечник атакует снова (Берсерк сокращает).",
            true, order++, new AcceptableValueRange<float>(0.3f, 10f));
        _archerInterval = config.BindConfig(section, "ServantArcherAttackInterval", 1.5f,
            "EN: Seconds between two shots of the archer (Berserk shortens them). RU: Через сколько секунд лучник стреляет снова (Берсерк сокращает).",
            true, order++, new AcceptableValueRange<float>(0.3f, 10f));
        _staffless = config.BindConfig(section, "StafflessDamagePercent", 15f,
            "EN: The weapon damage of a staff that deals nothing itself (Dead Raiser, Staff of Protection, the troll staff) or of no staff in hand, in percent of the class's spell power (a Staff of Embers' ball of the tier; 15 is about a Staff of Frost's shard). The mage's spells and servants take it. RU: Урон оружия для посоха без своего урона (Поднимающий мёртвых, посох Защиты, посох тролля) или без посоха в руках, в процентах от силы заклинаний класса (шар Посоха углей этого тира; 15 — примерно осколок посоха Мороза). Его берут заклинания и прислужники мага.",
            true, order++, new AcceptableValueRange<float>(1f, 200f));
        // Keeps MageNumbers.StafflessPercent in step with later edits of the entry.
        void Sync(object _, EventArgs __) => MageNumbers.StafflessPercent = _staffless.Value;
        _staffless.SettingChanged += Sync;
        // Copies the current value once, since SettingChanged fires only on later changes.
        MageNumbers.StafflessPercent = _staffless.Value;
        // These run after the entries they name are bound; _swordHealth and _archerHealth each
        // appear twice, with different values, in this order.
        Shared.ForceOnce(_swordHealth, 1200f, "2.0.73f");
        Shared.ForceOnce(_archerHealth, 1200f, "2.0.73f");
        Shared.ForceOnce(_playerHealth, 0f, "2.0.73f");
        Shared.ForceOnce(_swordHealth, 2500f, "2.0.76");
        Shared.ForceOnce(_archerHealth, 2500f, "2.0.76");
        Shared.ForceOnce(_swordDamage, 100f, "2.0.73f");
        Shared.ForceOnce(_archerDamage, 100f, "2.0.73f");
        // Bound after the ForceOnce calls above, so those calls touch only entries that already
        // exist.
        _skillPerStar = config.BindConfig(section, "ServantSkillPerStar", 20f,
            "EN: Levels of Blood magic for every star of the servants (0 = no stars). RU: Сколько уровней магии крови даёт прислужникам одну звезду (0 — без звёзд).",
            true, order++, new AcceptableValueRange<float>(0f, 100f));
        _mostStars = config.BindConfig(section, "ServantMaxStars", 5,
            "EN: Most stars of the servants. RU: Наибольшее число звёзд прислужников.",
            true, order++, new AcceptableValueRange<int>(0, 15));
        _starPercent = config.BindConfig(section, "ServantStarPercent", 15f,
            "EN: Percent more health and damage of the servants per star (Hel's Legion's skeletons get the servants' numbers, no stars of their own). RU: На сколько процентов больше здоровье и урон прислужников за звезду (скелеты Легиона Хель берут числа прислужников, своих звёзд у них нет).",
            true, order++, new AcceptableValueRange<float>(0f, 200f));
        _teleport = config.BindConfig(section, "ServantTeleportDistance", 70f,
            "EN: Meters a servant may fall behind the mage before it is moved to the mage's side. RU: На сколько метров прислужник может отстать от мага, прежде чем окажется рядом с ним.",
            true, order++, new AcceptableValueRange<float>(15f, 200f));
    }

    internal override void Register()
    {
        // Called for its effect only; the returned prefabs are not kept.
        BloodServants.Prefabs();
        // The taunt is registered with this ability's icon.
        BloodServants.RegisterTaunt(Icon);
    }

    /// <summary>
    /// Casts only when BloodServants finds something to raise; otherwise &amp;&amp; stops before
    /// Cast and Activate returns false.
    /// </summary>
    internal override bool Activate(Player player) =>
        BloodServants.AnyToRaise(player) && BloodServants.Cast(player, BloodServants.RaiseDead);

    internal override string Numbers(Player player)
    {
        // Share 1 gives the servants' full numbers, whereas Hel's Legion passes its own fraction.
        // The star count comes from the swordsman's call.
        BloodServants.Stats(player, 0, 1f, out float sword, out float swordHit, out int stars);
        BloodServants.Stats(player, 1, 1f, out float archer, out float archerHit, out _);
        // FrenzyPercent 30 gives a pace of 1.3, so a 1.3 s swing is shown as 1 s.
        float pace = 1f + MageTalents.FrenzyPercent / 100f;
        return string.Format(Levels.L(
                "Swordsman: {0} health, a blow every {4} s {1}. Archer: {2} health, an arrow every {5} s {3}. Stars: {6} (one per {7} levels of Blood magic, +{8}% health and damage each).",
                "Мечник: {0} здоровья, удар раз в {4} с {1}. Лучник: {2} здоровья, стрела раз в {5} с {3}. Звёзды: {6} (одна за {7} уровней магии крови, по +{8}% здоровья и урона)."),
            TalentNumbers.N(sword), TalentNumbers.N(swordHit),
            TalentNumbers.N(archer), TalentNumbers.N(archerHit),
            Levels.Num(SwordAttackInterval / pace), Levels.Num(ArcherAttackInterval / pace),
            stars, Levels.Num(SkillPerStar), Levels.Num(StarPercent));
    }
}

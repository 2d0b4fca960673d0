/*
 * Defines the Beast Skin ability: it binds the settings, turns them into clamped values other code
 * reads, and gates the key press. While no form is chosen, Intercept runs its checks in turn (open
 * panel, cooldown, weapon, adrenaline charge, place) and either shows a centered message or opens
 * the form panel, consuming the key each time. Once the static Choice holds a form, Intercept
 * returns false and Activate passes that form to BeastForm.Cast. FormOn and LevelOf parse
 * comma-separated settings lazily and cache the result, parsing again only when the raw text
 * changes.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// The ability to take the form of an animal: the key opens a panel of the forms and the chosen one lasts for the ability's
/// ranked duration.
/// </summary>
internal sealed class BeastSkin : Ability
{
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed BeastSkin.
    /// </summary>
    internal static BeastSkin Instance;
    /// <summary>
    /// While null, Intercept handles the key itself and Activate returns false; when set, Intercept
    /// steps aside and Activate casts this form.
    /// </summary>
    internal static BeastForm.Spec Choice;
    private ConfigEntry<float> _seconds;
    private ConfigEntry<float> _secondsPerRank;
    private ConfigEntry<string> _forms;
    private ConfigEntry<string> _levels;
    private ConfigEntry<float> _health;
    private ConfigEntry<float> _damage;
    private ConfigEntry<float> _stamina;
    private ConfigEntry<float> _skillCooldown;
    private ConfigEntry<float> _chargeDamage;
    private ConfigEntry<float> _chargeSeconds;
    private ConfigEntry<float> _chargeSpeed;
    private ConfigEntry<int> _seriesHits;
    private ConfigEntry<float> _seriesSpeed;
    private ConfigEntry<float> _seriesDamage;
    private ConfigEntry<float> _stompDamage;
    private ConfigEntry<float> _stompRadius;
    /// <summary>
    /// The raw BeastSkinForms text that _formsOn was last built from; FormOn compares it by value
    /// to decide whether to parse again.
    /// </summary>
    private string _formsParsedFrom;
    /// <summary>
    /// Case-insensitive, so "boar" or "BOAR" in the setting still matches the Boar prefab.
    /// </summary>
    private readonly HashSet<string> _formsOn = new(System.StringComparer.OrdinalIgnoreCase);
    private string _levelsParsedFrom;
    /// <summary>
    /// Stays null until the first LevelOf call, which forces the first parse.
    /// </summary>
    private int[] _levelsParsed;

    internal BeastSkin() : base("BeastSkin", "ability_beast_skin") { Instance = this; }
    protected override float DefaultCost => 100f;
    protected override float DefaultCooldown => 70f;
    protected override float DefaultDamagePerRank => 25f;
    protected override string English => "Beast Skin";
    protected override string Russian => "Шкура зверя";

    /// <summary>
    /// Each entry takes the next value of order, so the entries keep this sequence in the config
    /// file.
    /// </summary>
    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
        _seconds = config.BindConfig(section, "BeastSkinSeconds", 30f,
            "EN: Seconds the player stays in a beast's form. The key again leaves it early; water, a ship, a saddle, a bed, a portal and death end it too. RU: Сколько секунд игрок остаётся в облике зверя. Повторное нажатие клавиши выходит раньше; вода, корабль, седло, кровать, портал и смерть тоже заканчивают форму.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(5f, 600f));
        _secondsPerRank = BindPerRank(config, section, ref order, "SecondsPerRank", 5f,
            "the form lasts this many seconds longer.",
            "форма держится на столько секунд дольше.",
            max: 60f);
        _forms = config.BindConfig(section, "BeastSkinForms", "Boar, Bjorn, Wolf",
            "EN: Forms that can be taken, prefab names comma separated, of Boar, Bjorn, Wolf, Asksvin, Moose. The asksvin and the moose have no skills yet: added here they come with their blows and look only. RU: Какие формы можно принять, префабы через запятую из Boar, Bjorn, Wolf, Asksvin, Moose. У асквина и лося пока нет умений: если их добавить, они будут только с ударами и обликом.",
            order: order++);
        Shared.Retune(_forms, "Boar");
        // Values are matched to forms by position, so their order matters.
        _levels = config.BindConfig(section, "BeastSkinFormLevels", "1, 2, 4, 6, 8",
            "EN: Amulet level each form opens at, in the panel's order: boar, bear, wolf, asksvin, moose. RU: С какого уровня амулета открывается каждая форма, в порядке панели: кабан, медведь, волк, асквин, лось.",
            order: order++);
        _health = config.BindConfig(section, "BeastSkinHealthPercent", 100f,
            "EN: The form's health in percent of the essence's beast (its kind's health with the essence's stars, as a Beastmaster's tamed beast). When it runs out the form breaks: the player is himself again with the health he had before, briefly stunned, and takes none of the rest of the blow. RU: Здоровье формы в процентах от зверя сущности (здоровье вида со звёздами сущности, как у прирученного Повелителем). Когда оно кончается, форма ломается: игрок снова человек со здоровьем, какое было до превращения, ненадолго оглушён, а остаток удара ему не переходит.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 1000f));
        _damage = config.BindConfig(section, "BeastSkinDamagePercent", 100f,
            "EN: The form's blows in percent of the essence's beast (its kind's attack with the essence's stars). The Taming skill works like a weapon skill on them: 40% of it at 0, all of it at 100, and the blows raise it. RU: Удары формы в процентах от зверя сущности (атака вида со звёздами сущности). Навык «Приручение» действует на них как навык оружия: 40% при 0, полностью при 100, и удары его растят.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 1000f));
        _stamina = config.BindConfig(section, "BeastSkinAttackStamina", 10f,
            "EN: Stamina of the form's blow (left mouse button). RU: Сколько выносливости стоит удар формы (левая кнопка мыши).",
            order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 100f));
        _skillCooldown = config.BindConfig(section, "FormSkillCooldown", 8f,
            "EN: Cooldown of every form skill in seconds (the keys of the first two abilities in a form); they cost nothing else. RU: Перезарядка каждого умения формы в секундах (клавиши первых двух способностей в облике зверя); больше они ничего не стоят.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 120f));
        _chargeDamage = config.BindConfig(section, "BoarChargeDamagePercent", 150f,
            "EN: The boar's Charge: damage to everyone in its way in percent of the form's blow; each is hit once and staggered (bosses are only pushed). RU: Разбег кабана: урон каждому на пути в процентах от удара формы; каждый получает один удар и оглушение (боссов только толкает).",
            order: order++, acceptableValues: new AcceptableValueRange<float>(0f, 2000f));
        _chargeSeconds = config.BindConfig(section, "BoarChargeSeconds", 1f,
            "EN: How long the boar's Charge runs, in seconds. RU: Сколько секунд длится Разбег кабана.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(0.2f, 5f));
        _chargeSpeed = config.BindConfig(section, "BoarChargeSpeed", 14f,
            "EN: Speed of the boar's Charge in meters per second (straight on, where the player looked). RU: Скорость Разбега кабана в метрах в секунду (по прямой, куда смотрел игрок).",
            order: order++, acceptableValues: new AcceptableValueRange<float>(3f, 40f));
        _seriesHits = config.BindConfig(section, "FormSeriesHits", 3,
            "EN: Blows of a form's flurry (the bear's claws, the wolf's bites), one right after another. RU: Сколько ударов в серии формы (когти медведя, укусы волка), один за другим.",
            order: order++, acceptableValues: new AcceptableValueRange<int>(2, 6));
        _seriesSpeed = config.BindConfig(section, "FormSeriesSpeedPercent", 150f,
            "EN: Animation speed of a flurry in percent (100 = the ordinary blow's). RU: Скорость анимации серии в процентах (100 = как у обычного удара).",
            order: order++, acceptableValues: new AcceptableValueRange<float>(50f, 300f));
        _seriesDamage = config.BindConfig(section, "FormSeriesDamagePercent", 60f,
            "EN: Damage of each blow of a flurry in percent of the form's ordinary blow. RU: Урон каждого удара серии в процентах от обычного удара формы.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 500f));
        _stompDamage = config.BindConfig(section, "BearStompDamagePercent", 150f,
            "EN: The bear's Stomp: its slam's damage (with the essence's stars and the ranks) in percent, to every enemy within BearStompRadius; they are thrown back. RU: Топот медведя: урон его удара оземь (со звёздами сущности и рангами) в процентах, каждому врагу в радиусе BearStompRadius; их отбрасывает.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 2000f));
        _stompRadius = config.BindConfig(section, "BearStompRadius", 4f,
            "EN: Radius of the bear's Stomp in meters. RU: Радиус Топота медведя в метрах.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 15f));
    }

    protected override void UpgradeParts(List<string> parts, int level)
    {
        // Shows the per-rank bonus times the level, falling back to 5 s when unbound: at level 3
        // with the default that reads "+15 s in a form".
        parts.Add(string.Format(Levels.L("+{0} s in a form", "+{0} с в облике зверя"), Levels.Num((_secondsPerRank?.Value ?? 5f) * level)));
    }

    /// <summary>
    /// Clamps again to the bound range, so a hand-edited file can't push the base outside 5 to 600
    /// s before the per-rank seconds are added.
    /// </summary>
    internal float Seconds => Mathf.Clamp(_seconds?.Value ?? 30f, 5f, 600f) + PerRank(_secondsPerRank, 5f);
    /// <summary>
    /// The percent shares here and below are divided by 100 into multipliers: a setting of 150
    /// gives 1.5, and 1 gives 0.01.
    /// </summary>
    internal float HealthShare => Mathf.Clamp(_health?.Value ?? 100f, 1f, 1000f) / 100f;
    internal float DamageShare => Mathf.Clamp(_damage?.Value ?? 100f, 1f, 1000f) / 100f;
    internal float AttackStamina => Mathf.Clamp(_stamina?.Value ?? 10f, 0f, 100f);
    internal float SkillCooldown => Mathf.Clamp(_skillCooldown?.Value ?? 8f, 0f, 120f);
    internal float ChargeShare => Mathf.Clamp(_chargeDamage?.Value ?? 150f, 0f, 2000f) / 100f;
    internal float ChargeSeconds => Mathf.Clamp(_chargeSeconds?.Value ?? 1f, 0.2f, 5f);
    internal float ChargeSpeed => Mathf.Clamp(_chargeSpeed?.Value ?? 14f, 3f, 40f);
    /// <summary>
    /// Clamped as an int, so a flurry has from 2 to 6 blows.
    /// </summary>
    internal int SeriesHits => Mathf.Clamp(_seriesHits?.Value ?? 3, 2, 6);
    internal float SeriesSpeed => Mathf.Clamp(_seriesSpeed?.Value ?? 150f, 50f, 300f) / 100f;
    internal float SeriesShare => Mathf.Clamp(_seriesDamage?.Value ?? 60f, 1f, 500f) / 100f;
    internal float StompShare => Mathf.Clamp(_stompDamage?.Value ?? 150f, 1f, 2000f) / 100f;
    internal float StompRadius => Mathf.Clamp(_stompRadius?.Value ?? 4f, 1f, 15f);

    /// <summary>
    /// Returns whether the form's prefab is listed in BeastForms; a null spec is never on.
    /// </summary>
    internal bool FormOn(BeastForm.Spec spec)
    {
        // The ?? covers both an unbound entry and a null value, so raw is never null and the first
        // call always parses, because _formsParsedFrom starts null.
        string raw = _forms?.Value ?? "Boar";
        if (raw != _formsParsedFrom)
        {
            _formsOn.Clear();
            // Names are trimmed and blank pieces skipped: "Boar, ,Wolf " gives the set {Boar,
            // Wolf}.
            foreach (string one in raw.Split(','))
                if (one.Trim().Length > 0) _formsOn.Add(one.Trim());
            _formsParsedFrom = raw;
        }
        return spec != null && _formsOn.Contains(spec.Prefab);
    }

    /// <summary>The amulet level the form opens at: the BeastSkinFormLevels setting, else the form's own default level.</summary>
    internal int LevelOf(BeastForm.Spec spec)
    {
        // Falls back to the default level list when the entry is unbound.
        string raw = _levels?.Value ?? "1, 2, 4, 6, 8";
        // The parse runs again only when the text changed, and on the first call, when nothing has
        // been parsed yet.
        if (_levelsParsed == null || raw != _levelsParsedFrom)
        {
            List<int> parsed = new();
            // Pieces that aren't integers are dropped rather than kept as gaps, so later values
            // move up: "1, x, 4" parses to [1, 4], the bear opens at 4 and the wolf falls back to
            // its default level.
            foreach (string one in raw.Split(','))
                if (int.TryParse(one.Trim(), System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out int n))
                    parsed.Add(Mathf.Clamp(n, 1, 8));
            _levelsParsed = parsed.ToArray();
            _levelsParsedFrom = raw;
        }
        // A null spec gives 1; an index past the parsed list gives the form's DefaultLevel;
        // otherwise the parsed value at the form's panel index is used.
        return spec == null || spec.Index >= _levelsParsed.Length ? spec?.DefaultLevel ?? 1 : _levelsParsed[spec.Index];
    }

    /// <summary>
    /// Registration is handed to BeastForm.
    /// </summary>
    internal override void Register() => BeastForm.Register();

    /// <summary>
    /// Returning true consumes the key press with no further activation; false only when a form is
    /// already chosen, letting the caller go on.
    /// </summary>
    internal override bool Intercept(Player player)
    {
        if (Choice != null) return false;
        // Pressing the key while the panel is open closes it, so the key toggles the panel.
        if (FormPanel.IsOpen)
        {
            FormPanel.Close();
            return true;
        }
        // Equipped also returns the amulet through its out parameter; with no amulet the cooldown
        // and charge checks are skipped.
        AbilityClass fighter = Abilities.Equipped(player, out ItemDrop.ItemData amulet);
        string name = Abilities.Localize(Name);
        // The cooldown left depends on the amulet's quality; with no amulet it counts as zero.
        float cd = amulet != null ? Abilities.CooldownLeft(this, amulet.m_quality) : 0f;
        if (cd > 0f)
        {
            player.Message(MessageHud.MessageType.Center,
                Abilities.Format("$msg_quaveto_ab_cooldown", name, Mathf.CeilToInt(cd)));
            return true;
        }
        // The weapon check applies only when Equipped returned an ability class; a null one skips
        // it.
        if (fighter != null && !Abilities.HasWeapon(player, fighter))
        {
            player.Message(MessageHud.MessageType.Center,
                Abilities.Format("$msg_quaveto_ab_weapon", name, Abilities.Localize(fighter.GearToken)));
            return true;
        }
        // The 0.01 margin absorbs float rounding: a charge of 99.995 still counts as enough for a
        // cost of 100.
        if (amulet != null && Abilities.Charge(amulet) + 0.01f < Cost)
        {
            player.Message(MessageHud.MessageType.Center,
                Abilities.Format("$msg_quaveto_ab_adrenaline", name, Mathf.CeilToInt(Cost)));
            return true;
        }
        // Checked last, after cooldown, weapon and charge, so those messages take precedence over
        // the place message.
        if (!BeastForm.PlaceAllows(player))
        {
            player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_bs_place"));
            return true;
        }
        // Only the panel opens here; no form is chosen and no cost or cooldown is applied in this
        // method.
        FormPanel.Show(player);
        return true;
    }

    /// <summary>
    /// Returns false when no form is chosen; otherwise the result of BeastForm.Cast for the chosen
    /// form.
    /// </summary>
    internal override bool Activate(Player player) => Choice != null && BeastForm.Cast(player, Choice);
}

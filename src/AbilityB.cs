/*
 * Defines two melee abilities that each build a one-off copy of the held weapon's attack and hand
 * it to MeleeRunner: a three-hit thrust and a single all-round spin. Each binds its own config
 * entries in BindExtra. Each derives a damage share from its configured value times
 * SwordsmanTalents.SharpEdge. The same product of weapon factor, Power and share feeds both
 * Numbers, for the shown text, and Activate, for the real multiplier. Weapon checks go to
 * SwordsmanTalents, falling back to the base message when it returns null.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace QUAVETO;

// A triple thrust with the weapon in hand: three stabs, the last one twice as
// hard, the way the game's own combo finisher works.
internal sealed class TripleThrust : Ability
{
    /// <summary>
    /// Set in BindExtra; until then the ?? fallbacks below use the same defaults as the bindings.
    /// </summary>
    private ConfigEntry<float> _damage = null!;
    private ConfigEntry<float> _speed = null!;

    internal TripleThrust() : base("TripleThrust", "ability_triple_thrust") { }

    protected override float DefaultCost => 30f;
    protected override float DefaultCooldown => 8f;
    protected override float DefaultDamagePerRank => 10f;

    protected override string English => "Triple Thrust";
    protected override string Russian => "Тройной укол";

    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
        _damage = ConfigCategories.BindConfig(config, section, "TripleThrustDamage", 1.25f,
            "EN: Damage of each thrust as a share of a normal sword hit; the third doubles like any combo finisher. 1.25: 1.25 + 1.25 + 2.5 = 5 hits' worth (a normal three-hit combo is 4). RU: Урон каждого укола в долях обычного удара мечом; третий удваивается, как завершающий удар любой серии. 1.25: 1,25 + 1,25 + 2,5 = 5 ударов (обычная серия из трёх — 4).",
            order: order++, acceptableValues: new AcceptableValueRange<float>(0.1f, 10f));
        _speed = ConfigCategories.BindConfig(config, section, "TripleThrustSpeed", 1.4f,
            "EN: Animation speed of the thrusts. 1 = the knife's own speed. RU: Скорость анимации уколов. 1 = родная скорость кинжала.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(0.5f, 3f));
    }

    internal override bool WeaponReady(Player player, bool classWeapon) =>
        SwordsmanTalents.MeleeReady(player, Class, classWeapon);

    internal override string WeaponMissing(AbilityClass c) => SwordsmanTalents.MeleeMissing(this, c) ?? base.WeaponMissing(c);

    /// <summary>
    /// The share of a normal hit for each thrust, scaled by SharpEdge; the config range keeps the
    /// raw value between 0.1 and 10.
    /// </summary>
    private float Share => (_damage?.Value ?? 1.25f) * SwordsmanTalents.SharpEdge;

    internal override string Numbers(Player player)
    {
        ItemDrop.ItemData weapon;
        float baseDamage;
        string error;
        // Hit gives the weapon and its base damage; when it fails, its error text is shown instead
        // of numbers.
        if (!TankNumbers.Hit(player, out weapon, out baseDamage, out error)) return error;

        // Uses the same factors as Activate's multiplier. With base 40, factor 1, Power 1,
        // SharpEdge 1 and the default 1.25, hit is 50, so the text reads 50 + 50 + 100, the last
        // doubled as the combo finisher.
        var hit = baseDamage * Abilities.AbilityFactor(player, weapon) * Power * Share;
        return string.Format(Levels.L("Thrusts: {0} + {0} + {1}.", "Уколы: {0} + {0} + {1}."),
            TalentNumbers.N(hit), TalentNumbers.N(hit * 2f));
    }

    internal override bool Activate(Player player)
    {
        var weapon = player.GetCurrentWeapon();
        // Without a weapon attack to copy there is nothing to start, so the activation fails.
        if (weapon?.m_shared?.m_attack == null) return false;
        var attack = MeleeRunner.Template(weapon, "knife_stab", 3);
        // This multiplies the weapon's own damage multiplier rather than replacing it, so the
        // thrust keeps the weapon's scaling.
        attack.m_damageMultiplier = weapon.m_shared.m_attack.m_damageMultiplier
            * Share * Abilities.AbilityFactor(player, weapon) * Power;
        // The thrust reaches slightly further and sweeps a narrower angle than a normal swing, and
        // its ray is at least 0.4 wide even for thin weapons.
        attack.m_attackRange = weapon.m_shared.m_attack.m_attackRange + 0.4f;
        attack.m_attackAngle = 40f;
        attack.m_attackRayWidth = UnityEngine.Mathf.Max(0.4f, weapon.m_shared.m_attack.m_attackRayWidth);
        // Three hits match the template's three chain levels; MeleeRunner clamps the speed to the
        // range 0.5 to 3.
        return MeleeRunner.Start(player, attack, 3, _speed?.Value ?? 1.4f);
    }
}

// A 360-degree weapon spin around the player: the atgeir's spin, with its
// reach, damaging and knocking back everything around.
internal sealed class BladeWhirl : Ability
{
    private ConfigEntry<float> _damage = null!;
    private ConfigEntry<float> _radius = null!;
    private ConfigEntry<float> _speed = null!;
    private ConfigEntry<float> _radiusPerRank = null!;

    internal BladeWhirl() : base("BladeWhirl", "ability_blade_whirl") { }

    protected override float DefaultCost => 50f;
    protected override float DefaultCooldown => 15f;
    protected override int DefaultCharges => 2;
    protected override int DefaultChargeLevels => 3;
    protected override float DefaultDamagePerRank => 10f;

    protected override string English => "Blade Whirl";
    protected override string Russian => "Вихрь клинка";

    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
        _damage = ConfigCategories.BindConfig(config, section, "BladeWhirlDamage", 1.5f,
            "EN: Damage to each enemy around as a share of a normal sword hit. RU: Урон каждому врагу вокруг в долях обычного удара мечом.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(0.1f, 10f));
        _radius = ConfigCategories.BindConfig(config, section, "BladeWhirlRadius", 3.2f,
            "EN: Reach of the spin in meters. A sword reaches 2.4, the atgeir's spin 3. RU: Дальность удара с разворота в метрах. Меч достаёт на 2,4, разворот атгейра — на 3.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(1f, 8f));
        _speed = ConfigCategories.BindConfig(config, section, "BladeWhirlSpeed", 1.1f,
            "EN: Animation speed of the spin. 1 = the atgeir's own speed. RU: Скорость анимации разворота. 1 = родная скорость атгейра.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(0.5f, 3f));
        _radiusPerRank = BindPerRank(config, section, ref order, "RadiusPerRank", 0.5f,
            "this many meters more reach.", "столько метров к дальности.", max: 5f);
    }

    /// <summary>
    /// The tooltip bonus grows linearly: at level 2 with the default 0.5, it reads +1 m radius.
    /// </summary>
    protected override void UpgradeParts(List<string> parts, int level) =>
        parts.Add(string.Format(Levels.L("+{0} m radius", "+{0} м радиуса"),
            Levels.Num((_radiusPerRank?.Value ?? 0.5f) * level)));

    internal override bool WeaponReady(Player player, bool classWeapon) =>
        SwordsmanTalents.MeleeReady(player, Class, classWeapon);

    internal override string WeaponMissing(AbilityClass c) => SwordsmanTalents.MeleeMissing(this, c) ?? base.WeaponMissing(c);

    private float Share => (_damage?.Value ?? 1.5f) * SwordsmanTalents.SharpEdge;

    internal override string Numbers(Player player)
    {
        ItemDrop.ItemData weapon;
        float baseDamage;
        string error;
        if (!TankNumbers.Hit(player, out weapon, out baseDamage, out error)) return error;

        return string.Format(Levels.L("Every enemy within {0} m: {1}; throws back and staggers.",
            "Каждому врагу в {0} м: {1}; отбрасывает и оглушает."),
            Levels.Num((_radius?.Value ?? 3.2f) + PerRank(_radiusPerRank, 0.5f)),
            TalentNumbers.N(baseDamage * Abilities.AbilityFactor(player, weapon) * Power * Share));
    }

    internal override bool Activate(Player player)
    {
        var weapon = player.GetCurrentWeapon();
        if (weapon?.m_shared?.m_attack == null) return false;
        var attack = MeleeRunner.Template(weapon, "atgeir_secondary", 1);
        attack.m_damageMultiplier = weapon.m_shared.m_attack.m_damageMultiplier
            * Share * Abilities.AbilityFactor(player, weapon) * Power;
        // A full circle hits every target around the player within range; force and stagger are
        // both tripled, which gives the throw-back and stagger that Numbers describes.
        attack.m_attackAngle = 360f;
        // Numbers computes the radius the same way. Change both together, or the shown reach will
        // drift from the real one.
        attack.m_attackRange = (_radius?.Value ?? 3.2f) + PerRank(_radiusPerRank, 0.5f);
        attack.m_attackRayWidth = 0.5f;
        attack.m_attackHeight = 1f;
        attack.m_forceMultiplier = 3f;
        attack.m_staggerMultiplier = 3f;
        // One hit only, matching the template's single chain level.
        return MeleeRunner.Start(player, attack, 1, _speed?.Value ?? 1.1f);
    }
}

/*
 * Casts the game's own protection-staff shield status effect on the player as an ability. The
 * effect is cloned from ObjectDB once and cached in _effect. Each activation then rewrites its
 * icon, lifetime and absorption from the current config and player. It removes any running copy
 * and adds the effect again, so a recast restarts the shield with fresh values.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

internal sealed class EitrShield : Ability
{
    // The absorption amount scales with the spell power: this many times the power.
    private ConfigEntry<float> _absorb = null!;
    private ConfigEntry<float> _seconds = null!;
    private ConfigEntry<float> _secondsPerRank = null!;

    internal EitrShield() : base("EitrShield", "ability_eitr_shield") { }

    protected override float DefaultCost => 30f;
    protected override float DefaultCooldown => 20f;

    protected override string English => "Eitr Shield";
    protected override string Russian => "Эйтровый щит";

    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
        _absorb = ConfigCategories.BindConfig(config, section, "EitrShieldAbsorb", 1f,
            "EN: Damage the shield absorbs as a share of the spell power (240 with a Mistlands staff), plus the vanilla bonus per skill level. RU: Сколько урона поглощает щит в долях силы заклинаний (240 с посохом Туманных земель) плюс ванильная прибавка за уровень навыка.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(0.1f, 10f));
        _seconds = ConfigCategories.BindConfig(config, section, "EitrShieldSeconds", 20f,
            "EN: Seconds the shield lasts if it does not break. RU: Сколько секунд держится щит, если не лопнет.",
            order: order++, acceptableValues: new AcceptableValueRange<float>(3f, 120f));
        _secondsPerRank = BindPerRank(config, section, ref order, "SecondsPerRank", 5f,
            "the shield lasts this many seconds longer.", "щит держится на столько секунд дольше.", max: 120f);
    }

    protected override void UpgradeParts(List<string> parts, int level) =>
        parts.Add(string.Format(Levels.L("+{0} s duration", "+{0} с действия"),
            Levels.Num((_secondsPerRank?.Value ?? 5f) * level)));

    // The Staff of Protection's shield: the Mistlands' own, so the skin is right,
    // and it takes the damage before the health.
    private static readonly int VanillaShield = "Staff_shield".GetStableHashCode();
    private SE_Shield? _effect;

    internal override bool Activate(Player player)
    {
        var seMan = player.GetSEMan();
        if (seMan == null) return false;

        // The effect is cloned only on the first successful cast. If ObjectDB or the vanilla
        // shield is absent, the cast fails and the next cast tries again.
        if (_effect == null)
        {
            var source = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(VanillaShield) as SE_Shield : null;
            if (source == null)
            {
                Shared.Log.LogWarning("QUAVETO: the Staff of Protection shield was not found; Eitr Shield does nothing.");
                return false;
            }

            _effect = AbilityHits.CloneEffect(source, "SE_QUAVETO_EitrShield");
            _effect.m_name = Name;
            // Breaking the shield trains Elemental Magic.
            _effect.m_levelUpSkillOnBreak = Skills.SkillType.ElementalMagic;
        }

        _effect.m_icon = Icon;
        // Lifetime is the base seconds plus the per-rank bonus; UpgradeParts shows 5 s per level,
        // so level 2 reads +10 s.
        _effect.m_ttl = (_seconds?.Value ?? 20f) + PerRank(_secondsPerRank, 5f);
        _effect.m_ttlPerItemLevel = 0;
        // With the 240 spell power that the config text names and the default share of 1, the
        // shield absorbs 240 before the skill bonus.
        _effect.m_absorbDamage = Abilities.SpellPower(player) * (_absorb?.Value ?? 1f);

        // Removing the effect first makes a recast replace the running shield instead of leaving
        // it with its old values.
        seMan.RemoveStatusEffect(_effect.NameHash(), true);
        // The skill level is passed so the effect can add its per-level absorption bonus.
        seMan.AddStatusEffect(_effect, false, 1, player.GetSkillLevel(Skills.SkillType.ElementalMagic));
        return true;
    }
}

using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// Aimed Shot (Archer's third row): the next bow shot, drawn to its end, flies straight with no
/// arc, hits harder than a normal arrow, and throws its target back with triple the force.
///
/// The straight path comes from taking the gravity off the aimed projectile once it is set up; it
/// is also sped up and given the look of a ballista bolt.
/// </summary>
internal sealed class AimedShot : ArmedArrow
{
    /// <summary>The live shot, for its in-game text.</summary>
    internal static AimedShot Instance;

    private static Attack _pending;
    private static float _straight;
    /// <summary>
    /// True only during the aimed shot's own burst, which is how its projectiles are told apart.
    /// </summary>
    private static bool _launching;

    private ConfigEntry<float> _damage;
    private ConfigEntry<float> _stepPerRank;

    internal AimedShot() : base("AimedShot", "ability_aimed_shot") => Instance = this;

    protected override float DefaultCost => 100f;
    protected override float OldCost => 30f;
    protected override float DefaultCooldown => 8f;
    protected override float DefaultTalentCost => 40f;
    protected override bool NeedsFullDraw => true;
    protected override string English => "Aimed Shot";
    protected override string Russian => "Меткий выстрел";

    protected override void BindShot(ConfigFile config, string section, ref int order)
    {
        _damage = ConfigCategories.BindConfig(config, section, "AimedShotDamage", 3f,
            "EN: Damage of the aimed arrow as a share of a normal fully drawn shot (3 = three times). " +
            "The arrow flies dead straight, like a bolt. " +
            "RU: Урон меткой стрелы в долях обычного выстрела с полным натяжением (3 — втрое). " +
            "Стрела летит идеально прямо, как болт.",
            true, order++, new AcceptableValueRange<float>(1f, 20f));

        // When retuning is on, the stored damage is moved to 2.2.
        if (Abilities.Retuning) Shared.Retune(_damage, 2.2f);

        _stepPerRank = BindPerRank(config, section, ref order, "DamageStepPerRank", 0.75f,
            "this much more to the damage multiplier (3 becomes 3.75, then 4.5...).",
            "столько к множителю урона (3 становится 3,75, потом 4,5...).", 10f);
    }

    /// <summary>
    /// With class talents on, the talent share replaces config damage and rank growth; otherwise
    /// base 3 with 0.75 per rank gives 4.5 at rank 2.
    /// </summary>
    private float Multiplier(int level)
        => Class != null && ClassTalents.IsOn(Class)
            ? ArcherTalents.AimedShare
            : Mathf.Max(1f, _damage?.Value ?? 3f) + Mathf.Max(0f, _stepPerRank?.Value ?? 0.75f) * level;

    protected override void UpgradeParts(List<string> parts, int level)
        => parts.Add(string.Format(Levels.L("damage x{0}", "урон x{0}"), Levels.Num(Multiplier(level))));

    internal override string Numbers(Player player)
    {
        if (!TalentNumbers.Arrow(player, this, out float drawn, out string missing)) return missing;
        return string.Format(Levels.L("One fully drawn arrow: {0} (x{1}), flies straight, throws back.",
            "Одна стрела с полным натяжением: {0} (x{1}), летит прямо, отбрасывает."),
            TalentNumbers.N(drawn * Multiplier(Upgrade)), Levels.Num(Multiplier(Upgrade)));
    }

    protected override void Apply(Attack attack)
    {
        attack.m_damageMultiplier *= Multiplier(Upgrade);
        // Triple knockback, applied on top of whatever force multiplier the attack already
        // carries.
        attack.m_forceMultiplier *= 3f;
        MakeStraight(attack);
    }

    /// <summary>Marks a shot as aimed: its projectiles lose their gravity and fly straight.</summary>
    internal static void MakeStraight(Attack attack)
    {
        // 1 means full removal; the gravity factor below is 1 minus this, so gravity becomes zero.
        _straight = 1f;
        _pending = attack;
    }

    /// <summary>
    /// Gravity has to be taken off the projectile itself, once it exists. So the aimed projectile is
    /// recognised by being set up while the burst of its own shot is firing,- and only that one
    /// loses its gravity.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    private static class BurstPatch
    {
        private static void Prefix(Attack __instance)
        {
            if (__instance != null && __instance == _pending)
            {
                // Cleared at once, so the next shot fired without preparing has its normal arc.
                _pending = null;
                _launching = true;
            }
        }

        /// <summary>
        /// Runs even when the burst throws, so _launching cannot stay on and straighten later
        /// arrows.
        /// </summary>
        private static void Finalizer() => _launching = false;
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class GravityPatch
    {
        private static void Postfix(Projectile __instance, Character owner)
        {
            // Postfix, because the gravity being cut is set on the projectile during Setup; the
            // owner check stops other characters' projectiles set up in the same window from being
            // changed.
            if (_launching && owner != null && owner == Player.m_localPlayer)
            {
                __instance.m_gravity *= 1f - Mathf.Clamp01(_straight);
                ProjectileLooks.Speed(__instance, 4f);
                ProjectileLooks.Set(__instance, ProjectileLooks.BallistaBolt(), 1f);
            }
        }
    }
}

using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// Arrow Fan (Archer's second row): the next bow shot looses a spread of arrows instead of one.
///
/// The shot's attack is turned into a burst of several projectiles, and as each one is set up in
/// Projectile.Setup its velocity is turned about straight up by its even share of the cone, so the
/// arrows fan out along the aim.
/// </summary>
internal sealed class ArrowFan : ArmedArrow
{
    /// <summary>The shot the fan was prepared with, only it gets fanned.</summary>
    private static Attack _pending;
    private static float _cone;
    private static int _count;

    private ConfigEntry<int> _min;
    private ConfigEntry<int> _max;
    private ConfigEntry<float> _coneEntry;
    private ConfigEntry<float> _damage;
    private ConfigEntry<float> _arrowsPerRank;

    internal ArrowFan() : base("ArrowFan", "ability_arrow_fan") { }

    protected override float DefaultCost => 40f;
    protected override float DefaultCooldown => 10f;
    protected override string English => "Arrow Fan";
    protected override string Russian => "Веер стрел";

    protected override void BindShot(ConfigFile config, string section, ref int order)
    {
        _min = ConfigCategories.BindConfig(config, section, "ArrowFanArrowsMin", 10,
            "EN: Fewest arrows one Arrow Fan shot looses; each shot picks a number from ArrowFanArrowsMin to " +
            "ArrowFanArrowsMax. Only one is taken from the quiver. " +
            "RU: Наименьшее число стрел за выстрел Веера стрел; каждый выстрел берёт число от " +
            "ArrowFanArrowsMin до ArrowFanArrowsMax. Из колчана берётся одна.",
            true, order++, new AcceptableValueRange<int>(2, 20));

        _max = ConfigCategories.BindConfig(config, section, "ArrowFanArrowsMax", 12,
            "EN: Most arrows one Arrow Fan shot looses. RU: Наибольшее число стрел за выстрел Веера стрел.",
            true, order++, new AcceptableValueRange<int>(2, 20));

        _coneEntry = ConfigCategories.BindConfig(config, section, "ArrowFanCone", 30f,
            "EN: Width of the fan in degrees, edge to edge; the arrows are spread evenly across it. " +
            "RU: Ширина веера в градусах от края до края; стрелы расходятся по нему равномерно.",
            true, order++, new AcceptableValueRange<float>(0f, 120f));

        _damage = ConfigCategories.BindConfig(config, section, "ArrowFanDamage", 0.4f,
            "EN: Damage of each arrow as a share of a normal shot. " +
            "RU: Урон каждой стрелы в долях обычного выстрела.",
            true, order++, new AcceptableValueRange<float>(0.05f, 3f));

        _arrowsPerRank = BindPerRank(config, section, ref order, "ArrowsPerRank", 1f,
            "this many more arrows in the fan.", "столько стрел в веере сверху.", 10f);
    }

    /// <summary>
    /// Rank growth is rounded to whole arrows and never negative; at 1.5 per rank and rank 3 that
    /// is 5, plus the talent arrows.
    /// </summary>
    private int ExtraArrows(int level)
        => Mathf.RoundToInt(Mathf.Max(0f, _arrowsPerRank?.Value ?? 1f) * level) + ArcherTalents.FanArrows;

    /// <summary>
    /// Clamped to the config range so a hand-edited value cannot drop below two arrows.
    /// </summary>
    private int Min => Mathf.Clamp(_min?.Value ?? 10, 2, 20);
    /// <summary>
    /// Max is never below Min, so Random.Range always gets a valid span even if the two configs
    /// cross.
    /// </summary>
    private int Max => Mathf.Clamp(_max?.Value ?? 12, Min, 20);

    protected override void UpgradeParts(List<string> parts, int level)
        => parts.Add(string.Format(Levels.L("+{0} arrows", "+{0} стрел"), ExtraArrows(level)));

    internal override string Numbers(Player player)
    {
        if (!TalentNumbers.Arrow(player, this, out float drawn, out string missing)) return missing;
        int extra = ExtraArrows(Upgrade);
        return string.Format(Levels.L("{0}–{1} arrows across {2}°, {3} each.", "{0}–{1} стрел веером в {2}°, каждая {3}."),
            Min + extra, Max + extra, Levels.Num(Mathf.Clamp(_coneEntry?.Value ?? 30f, 0f, 120f)),
            TalentNumbers.N(drawn * Mathf.Clamp(_damage?.Value ?? 0.4f, 0.05f, 3f)));
    }

    protected override void Apply(Attack attack)
    {
        // Random.Range on ints excludes the upper bound, hence Max + 1; with 10 and 12 the base
        // count is 10, 11 or 12.
        Spread(attack, UnityEngine.Random.Range(Min, Max + 1) + ExtraArrows(Upgrade),
            Mathf.Clamp(_coneEntry?.Value ?? 30f, 0f, 120f), _damage?.Value ?? 0.4f);
    }

    /// <summary>
    /// Marks a shot as a fan: the given number of arrows, each at the given share of damage, aimed
    /// evenly across the cone. Accuracy is zeroed so nothing but the even fan spreads them.
    /// </summary>
    internal static void Spread(Attack attack, int count, float cone, float damage)
    {
        // Capped at 30 whatever the rank bonus adds; the arrow taken from the quiver stays one.
        attack.m_projectiles = Mathf.Clamp(count, 1, 30);
        attack.m_projectileAccuracy = 0f;
        attack.m_projectileAccuracyMin = 0f;
        // Floored at 0.01 so the fan never deals zero damage; with 0.4 and 11 arrows the volley is
        // 4.4 normal shots.
        attack.m_damageMultiplier *= Mathf.Max(0.01f, damage);
        // Only this attack object is fanned; a later attack does not match _pending and fires
        // normally.
        _pending = attack;
        _cone = Mathf.Clamp(cone, 0f, 120f);
    }

    /// <summary>True while the burst being fired is a fan, so other shapers leave its numbers alone.</summary>
    internal static bool IsFan(Attack attack) => attack != null && attack == _pending;

    /// <summary>
    /// -1 means no fan is firing, so Setup calls outside a fan burst are left alone.
    /// </summary>
    private static int _index = -1;

    /// <summary>
    /// A shot's arrows come out of Attack.FireProjectileBurst. Only the attack this fan was prepared
    /// with is fanned, and only for this fire.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    private static class BurstPatch
    {
        private static void Prefix(Attack __instance)
        {
            if (__instance != null && __instance == _pending)
            {
                // Cleared on the first burst, so the fan applies to this fire only.
                _pending = null;
                _count = __instance.m_projectiles;
                _index = 0;
            }
        }

        /// <summary>
        /// A finalizer runs even if the burst throws, so a failed fire cannot leave later
        /// projectiles being rotated.
        /// </summary>
        private static void Finalizer() => _index = -1;
    }

    /// <summary>
    /// Each arrow of the burst is then rotated about straight up by its even share of the cone, in
    /// the order the projectiles are set up, so the fan follows the aim.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class DirectionPatch
    {
        private static void Prefix(Projectile __instance, Character owner, ref Vector3 velocity)
        {
            if (_index < 0 || owner == null || owner != Player.m_localPlayer) return;
            // Arrows run edge to edge across the cone; with 30 degrees and 4 arrows the angles are
            // -15, -5, 5 and 15. A single arrow goes straight.
            float angle = _count > 1 ? -_cone / 2f + _cone * _index / (_count - 1) : 0f;
            _index++;
            velocity = Quaternion.AngleAxis(angle, Vector3.up) * velocity;
            // The model is turned to match the new velocity, except for a near-zero velocity,
            // which LookRotation cannot point along.
            if (velocity.sqrMagnitude > 0.0001f)
                __instance.transform.rotation = Quaternion.LookRotation(velocity);
        }
    }
}

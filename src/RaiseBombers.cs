/*
 * Raises friendly bone bombers for the player. Activate spawns the configured count in a row in
 * front of the caller, and Raise works out each one's health, hit, blast and radius from the
 * caller's tier power before handing them to Bomber.Spawn. A static list keeps the raised bombers
 * in spawn order; past the limit, the oldest are ended through Bomber.Crumble. The list is shared
 * by all instances and is emptied, along with the Subjugation and RiftOfHelheim state, by a
 * Game.Start postfix.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
  // The caller's ability: a few bone bombers rise in front of him. Their health,
  // blow and blast follow his power; only so many stay alive at once, the oldest
  // crumble first.
  internal sealed class RaiseBombers : Ability
  {
    /// <summary>
    /// Set by the constructor, so it points at the most recently constructed instance.
    /// </summary>
    internal static RaiseBombers Instance;
    /// <summary>
    /// Oldest first. Entries that died or were destroyed stay here until the next Activate prunes
    /// them.
    /// </summary>
    private static readonly List<Character> Raised = new List<Character>();

    internal RaiseBombers() : base("RaiseUndead", "ability_raise_undead")
    {
      Instance = this;
    }

    internal static void Reset() => Raised.Clear();

    protected override float DefaultCost => 50f;
    protected override float DefaultEitrCost => 50f;
    protected override float DefaultHealthCost => 10f;
    protected override float DefaultCooldown => 20f;

    protected override string English => "Raise Undead";
    protected override string Russian => "Поднять нежить";

    private ConfigEntry<int> _count;
    private ConfigEntry<int> _limit;
    private ConfigEntry<float> _health;
    private ConfigEntry<float> _healthPerRank;
    private ConfigEntry<float> _hit;
    private ConfigEntry<float> _blast;
    private ConfigEntry<float> _radius;
    private ConfigEntry<float> _radiusPerRank;
    private ConfigEntry<float> _seconds;
    private ConfigEntry<float> _trigger;
    private ConfigEntry<float> _sense;
    /// <summary>
    /// Clamped to the same range as the config entry; falls back to 10 seconds when the entry is
    /// not bound.
    /// </summary>
    internal float Seconds => Mathf.Clamp(_seconds?.Value ?? 10f, 1f, 60f);
    internal float Trigger => Mathf.Clamp(_trigger?.Value ?? 6f, 0.5f, 30f);

    /// <summary>
    /// Each bind takes the next order value, BindPerRank through its ref parameter, so the entries
    /// keep this sequence in the config.
    /// </summary>
    protected override void BindExtra(ConfigFile config, string section, ref int order)
    {
      _count = ConfigCategories.BindConfig(config, section, "RaiseUndeadCount", 2,
        "EN: Bone bombers raised at once. RU: Сколько подрывников поднимается за раз.",
        true, order++, new AcceptableValueRange<int>(1, 10));
      _limit = ConfigCategories.BindConfig(config, section, "RaiseUndeadLimit", 2,
        "EN: Most bombers of Raise Undead alive at once; older ones crumble. Whisper of Hel does not raise it. RU: Наибольшее число живых подрывников «Поднять нежить»; старые рассыпаются. «Шёпот Хель» этот предел не поднимает.",
        true, order++, new AcceptableValueRange<int>(1, 20));
      _health = ConfigCategories.BindConfig(config, section, "BomberHealth", 100f,
        "EN: Health of a bomber at the power of the class's first TierDamage number (35 = Black Forest, Vanilla); it grows in step with the power (amulet tier, GearDamage scheme, the knife's level, the amulet's level). RU: Здоровье подрывника при силе, равной первому числу TierDamage класса (35 = Чёрный лес, Vanilla); растёт вместе с силой (тир амулета, схема GearDamage, уровень ножа, уровень амулета).",
        true, order++, new AcceptableValueRange<float>(1f, 10000f));
      // The rank bonus is added to the base health before the power scaling, so it grows with
      // power as well.
      _healthPerRank = BindPerRank(config, section, ref order, "BomberHealthPerRank", 20f,
        "every bomber (of all the necromancer's abilities) has this much more health at the Black Forest power, so its blast grows too.",
        "у каждого подрывника (всех способностей некроманта) столько здоровья сверху при силе Чёрного леса, так что и взрыв растёт.",
        1000f);
      _hit = ConfigCategories.BindConfig(config, section, "BomberHitDamage", 0.4f,
        "EN: A bomber's sword blow as a share of the power. RU: Удар мечом подрывника в долях силы.",
        true, order++, new AcceptableValueRange<float>(0f, 10f));
      _blast = ConfigCategories.BindConfig(config, section, "BomberBlastPercent", 75f,
        "EN: The blast's blunt damage in percent of the bomber's max health. RU: Дробящий урон взрыва в процентах от максимального здоровья подрывника.",
        true, order++, new AcceptableValueRange<float>(0f, 1000f));
      _radius = ConfigCategories.BindConfig(config, section, "BomberBlastRadius", 4f,
        "EN: Radius of the blast in meters. RU: Радиус взрыва в метрах.",
        true, order++, new AcceptableValueRange<float>(0.5f, 20f));
      _radiusPerRank = BindPerRank(config, section, ref order, "BomberBlastRadiusPerRank", 0.25f,
        "the blast reaches this many meters further.", "взрыв достаёт на столько метров дальше.",
        10f);
      _seconds = ConfigCategories.BindConfig(config, section, "BomberSeconds", 10f,
        "EN: Seconds a bomber lives; then it blows up next to an enemy or crumbles. RU: Сколько секунд живёт подрывник; потом взрывается рядом с врагом или рассыпается.",
        true, order++, new AcceptableValueRange<float>(1f, 60f));
      _trigger = ConfigCategories.BindConfig(config, section, "BomberTriggerRange", 6f,
        "EN: A bomber blows up only with an enemy this close, in meters; otherwise it crumbles without harm. RU: Подрывник взрывается, только если враг не дальше стольких метров; иначе рассыпается без урона.",
        true, order++, new AcceptableValueRange<float>(0.5f, 30f));
      _sense = ConfigCategories.BindConfig(config, section, "BomberSenseRadius", 20f,
        "EN: How far a bomber of Raise Undead and Subjugation sees enemies, in meters. RU: На каком расстоянии подрывник «Поднять нежить» и «Подчинения» видит врагов, в метрах.",
        true, order++, new AcceptableValueRange<float>(2f, 80f));
    }

    /// <summary>
    /// Per-rank values times the level; with the defaults, level 3 reads +60 health and +0.75 m.
    /// </summary>
    protected override void UpgradeParts(List<string> parts, int level)
    {
      parts.Add(string.Format(Levels.L("bombers +{0} health, blast +{1} m", "подрывники +{0} здоровья, взрыв +{1} м"),
        Levels.Num((_healthPerRank?.Value ?? 20f) * level),
        Levels.Num((_radiusPerRank?.Value ?? 0.25f) * level)));
    }

    /// <summary>
    /// PrefabObject returns null without marking a failure while the base skeleton prefabs are
    /// missing, so a later call can still build it.
    /// </summary>
    internal override void Register() => Bomber.PrefabObject();

    // One bomber at the caller's power: health scaled against the class's reference
    // power, a blast in percent of that health, and the radius with its rank bonus.
    internal Character Raise(Player player, Vector3 at, float share, float sense)
    {
      // Falls back to a reference of 35 when no class is equipped.
      var skillClass = Abilities.Equipped(player, out var knife);
      var power = Abilities.TierPower(player) * share;
      var reference = skillClass != null ? skillClass.ReferenceForBiome(skillClass.RefFirst) : 35f;
      // Example: power 70 against reference 35 with a 100 base and no rank bonus gives 200 health.
      // The reference is floored at 1 so a zero reference cannot divide by zero.
      var health = ((_health?.Value ?? 100f) + PerRank(_healthPerRank, 20f)) * power /
        Mathf.Max(1f, reference);
      // Adds Levels.Value("h1") percent to the blast only when Levels is enabled.
      var levelBonus = Levels.Enabled ? 1f + Levels.Value("h1") / 100f : 1f;
      // Continuing the example, 200 health at 75 percent with no level bonus gives a blast of 150.
      var blast = health * (_blast?.Value ?? 75f) / 100f * levelBonus;
      var radius = (_radius?.Value ?? 4f) + PerRank(_radiusPerRank, 0.25f);
      // The sword blow is power times the share, 70 × 0.4 = 28. Spawn raises health and hit to at
      // least 1.
      return Bomber.Spawn(player, at, health, power * (_hit?.Value ?? 0.4f), blast, radius,
        Seconds, Trigger, sense);
    }

    internal float Sense => Mathf.Clamp(_sense?.Value ?? 20f, 2f, 80f);

    internal override bool Activate(Player player)
    {
      if (Bomber.PrefabObject() == null)
        return false;
      var count = Mathf.Clamp(_count?.Value ?? 2, 1, 10);
      var any = false;
      for (var i = 0; i < count; i++)
      {
        // Centres the row on the caller, 1.6 m apart. Three bombers stand at −1.6, 0 and 1.6; two
        // stand at −0.8 and 0.8.
        var offset = (i - (count - 1) / 2f) * 1.6f;
        var at = Near(player, offset);
        var bomber = Raise(player, at, 1f, Sense);
        if (bomber != null)
        {
          Raised.Add(bomber);
          any = true;
        }
      }
      // Pruned after the new ones are added, so dead bombers never count toward the limit.
      Raised.RemoveAll(b => b == null || b.IsDead());
      var maxAlive = Mathf.Clamp(_limit?.Value ?? 2, 1, 20);
      // Takes from the front, the oldest first. The entry is dropped even if Crumble does nothing
      // because this client is not the owner or the bomber already died.
      while (Raised.Count > maxAlive)
      {
        Bomber.Crumble(Raised[0]);
        Raised.RemoveAt(0);
      }
      // False only when no bomber could be spawned at all.
      return any;
    }

    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
    private static class ResetPatch
    {
      private static void Postfix()
      {
        // Starting a game clears the static lists, so characters from an earlier session are not
        // held or counted.
        Reset();
        Subjugation.Reset();
        RiftOfHelheim.Reset();
      }
    }

    // On the ground a step in front of the caller, shifted sideways; without ground below, the point itself.
    internal static Vector3 Near(Player player, float side)
    {
      // Built once on first use; zero means it has not been made yet.
      if (_groundMask == 0)
        _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
      var transform = player.transform;
      var ahead = transform.position + transform.right * side + transform.forward * 1.5f;
      // The ray starts 2 m above the spot and runs 6 m down, so it finds ground up to 4 m below
      // the caller's step ahead.
      if (Physics.Raycast(ahead + Vector3.up * 2f, Vector3.down, out var hit, 6f, _groundMask))
        return hit.point;
      return ahead;
    }

    private static int _groundMask;
  }
}

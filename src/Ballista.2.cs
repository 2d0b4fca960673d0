/*
 * Changes how the game's turrets (ballistas) turn, pick targets and shoot, and what their bolts
 * may hurt, through Harmony patches driven by BepInEx config entries. Bind creates the settings.
 * Apply rewrites each turret's turn rate, sector, firing threshold and target flags from
 * per-prefab values captured once, and runs on Awake and again whenever one of those settings
 * changes. During a turret's target search, the _scanning flag lets the creature search patch
 * leave out configured prefabs. The rotation patch aims at the lead point from AimPoint, and the
 * shooting patch redirects the shot, removes spread, marks players' bolts and adds homing. A flag
 * set around Projectile.OnHit lets the damage patch drop friendly damage from marked bolts.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// All state is static, so every turret shares one set of settings, one prefab cache and one pair
/// of flags.
/// </summary>
internal static class Ballista
{
    /// <summary>
    /// Set once in Bind from Shared.Replaced. When true, On returns false, Apply does nothing and
    /// the creature search runs vanilla.
    /// </summary>
    private static bool _replaced;

    private static ConfigEntry<bool> _noFriendlyFire = null!;
    private static ConfigEntry<bool> _smartAim = null!;
    private static ConfigEntry<float> _aimTolerance = null!;
    private static ConfigEntry<bool> _noSpread = null!;

    private static ConfigEntry<bool> _homing = null!;
    private static ConfigEntry<float> _homingDegrees = null!;
    private static ConfigEntry<float> _homingRange = null!;

    private static ConfigEntry<float> _turnSpeed = null!;
    private static ConfigEntry<float> _coneDegrees = null!;
    private static ConfigEntry<string> _ignoreCreatures = null!;
    /// <summary>
    /// The option text last parsed into IgnorePatterns. It starts null, so the first Ignored call
    /// always parses, even an empty value.
    /// </summary>
    private static string _ignoreSource = null!;

    // Set while a turret looks for a target, so the creature search below changes only the turrets' searches.
    private static bool _scanning;

    // Set while a bolt of a player's ballista runs its hit, so the damage patch knows where the hit came from.
    private static bool _ownBoltHit;

    /// <summary>
    /// Apply returns early while _turnSpeed or _coneDegrees is null, so a turret that wakes before
    /// this runs keeps vanilla values until ApplyToLoaded runs.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        _replaced = Shared.Replaced("com.author.reballista", "ballista aim and targeting");

        _noFriendlyFire = ConfigCategories.BindConfig(config, "Ballista", "NoFriendlyFire", true,
            "EN: When true, the players' ballistas (those that shoot monsters) never target players or tamed creatures, " +
            "and their bolts do not hurt them. The charred ballistas of the Ashlands fortresses are enemies and " +
            "still shoot at players. " +
            "RU: Если true, баллисты игроков (те, что стреляют по монстрам) никогда не целятся в игроков и прирученных, " +
            "а их болты им не вредят. Обугленные баллисты крепостей Пепельных земель — враги и по-прежнему стреляют по игрокам.",
            true, 2, null, null, null);

        _smartAim = ConfigCategories.BindConfig(config, "Ballista", "SmartAim", true,
            "EN: When true, ballistas lead moving targets correctly (vanilla ignores height in the calculation), allow " +
            "for bolt drop, aim at the body centre so small creatures are not overshot, and shoot only when lined " +
            "up (AimToleranceDegrees). " +
            "RU: Если true, баллисты правильно берут упреждение (ваниль не учитывает высоту), учитывают падение болта, " +
            "целятся в центр тела, чтобы не перелетать мелких мобов, и стреляют, только когда навелись " +
            "(AimToleranceDegrees).",
            true, 3, null, null, null);

        _aimTolerance = ConfigCategories.BindConfig(config, "Ballista", "AimToleranceDegrees", 10f,
            "EN: With SmartAim, how far off in degrees the ballista may still be when it fires; the bolt itself leaves " +
            "straight at the lead point. Vanilla waits until it is within about 2. " +
            "RU: При SmartAim на сколько градусов баллиста может ещё не довернуть, когда стреляет; сам болт летит " +
            "точно в точку упреждения. Ваниль ждёт, пока не довернёт до примерно 2.",
            true, 4, new AcceptableValueRange<float>(1f, 60f), null, null);

        _noSpread = ConfigCategories.BindConfig(config, "Ballista", "NoSpread", true,
            "EN: When true, bolts fly without vanilla's random spread. " +
            "RU: Если true, болты летят без ванильного случайного разброса.",
            true, 5, null, null, null);

        _homing = ConfigCategories.BindConfig(config, "Ballista", "Homing", true,
            "EN: When true, a bolt close to its target turns towards it in flight a little (HomingDegreesPerSecond), " +
            "so dodging targets are still hit. " +
            "RU: Если true, болт рядом с целью слегка доворачивает к ней в полёте (HomingDegreesPerSecond), так что " +
            "увёртливые цели тоже поражаются.",
            true, 6, null, null, null);

        _homingDegrees = ConfigCategories.BindConfig(config, "Ballista", "HomingDegreesPerSecond", 65f,
            "EN: How fast a homing bolt may turn, in degrees per second. " +
            "RU: Как быстро самонаводящийся болт может поворачивать, градусов в секунду.",
            true, 7, new AcceptableValueRange<float>(1f, 720f), null, null);

        _homingRange = ConfigCategories.BindConfig(config, "Ballista", "HomingRange", 25f,
            "EN: Distance to the target in meters from which a bolt starts homing. " +
            "RU: С какого расстояния до цели в метрах болт начинает доворачивать.",
            true, 8, new AcceptableValueRange<float>(1f, 200f), null, null);

        _turnSpeed = ConfigCategories.BindConfig(config, "Ballista", "TurnSpeedMultiplier", 2f,
            "EN: How much faster ballistas turn than in vanilla. 1 is vanilla. " +
            "RU: Во сколько раз баллисты поворачиваются быстрее, чем в ванили. 1 — ваниль.",
            true, 9, new AcceptableValueRange<float>(0.5f, 10f), null, null);

        _coneDegrees = ConfigCategories.BindConfig(config, "Ballista", "ConeDegrees", 180f,
            "EN: Width in degrees of the sector your ballistas cover, centred on the way they faced when built: they " +
            "turn and pick targets only inside it. Vanilla is 100 (50 each side), 180 is the whole front half, " +
            "360 all around. The sector is drawn while you place a ballista or point the hammer at one. Enemy " +
            "ballistas keep theirs. " +
            "RU: Ширина сектора ваших баллист в градусах, по центру — направление, в котором их поставили: " +
            "поворачиваются и ищут цели они только внутри него. Ваниль 100 (по 50 в каждую сторону), 180 — вся " +
            "передняя половина, 360 — вокруг. Сектор рисуется, когда ставите баллисту или наводите на неё молот. " +
            "Вражеские баллисты не меняются.",
            true, 10, new AcceptableValueRange<float>(10f, 360f), null, null);

        _ignoreCreatures = ConfigCategories.BindConfig(config, "Ballista", "IgnoreCreatures", "ShadowPerson",
            "EN: Creatures ballistas never aim at, by prefab name, comma separated; a trailing * matches any ending. " +
            "By default the Deep North's Shadows (ShadowPerson): bolts never killed them, so ballistas kept " +
            "shooting at them and wasted ammo. Empty = vanilla targets. " +
            "RU: Мобы, в которых баллисты никогда не целятся, по имени префаба через запятую; * в конце — любое " +
            "окончание. По умолчанию Тени Дальнего севера (ShadowPerson): болты их не убивали, и баллисты " +
            "стреляли по ним без конца, тратя снаряды. Пусто = цели как в ванили.",
            true, 11, null, null, null);

        // Only these five settings write turret fields. NoSpread, Homing, its speed and range, and
        // IgnoreCreatures are read on each use and need no reapply.
        _noFriendlyFire.SettingChanged += (_, _) => ApplyToLoaded();
        _smartAim.SettingChanged += (_, _) => ApplyToLoaded();
        _aimTolerance.SettingChanged += (_, _) => ApplyToLoaded();
        _turnSpeed.SettingChanged += (_, _) => ApplyToLoaded();
        _coneDegrees.SettingChanged += (_, _) => ApplyToLoaded();
    }

    /// <summary>
    /// False for a null entry or when _replaced is set, so every feature gated by it stays vanilla
    /// in those cases.
    /// </summary>
    private static bool On(ConfigEntry<bool>? entry) => !_replaced && entry is { Value: true };

    // The ballistas that shoot only players and tamed creatures are enemies and keep their own sector.
    private static void Apply(Turret turret)
    {
        if (turret == null || _replaced || _turnSpeed == null || _coneDegrees == null)
        {
            return;
        }

        // Values are captured once per prefab name, from the first turret seen; in Awake that
        // turret still carries its prefab values. Every later Apply starts from them, so repeated
        // applies never compound: a multiplier of 2 stays 2x, not 4x.
        string key = Utils.GetPrefabName(turret.gameObject);
        if (!Originals.TryGetValue(key, out Vanilla original))
        {
            original = new Vanilla
            {
                TurnRate = turret.m_turnRate,
                ShootWhenAimDiff = turret.m_shootWhenAimDiff,
                HorizontalAngle = turret.m_horizontalAngle,
                TargetPlayers = turret.m_targetPlayers,
                TargetTamed = turret.m_targetTamed,
                TargetTamedConfig = turret.m_targetTamedConfig,
                TargetEnemies = turret.m_targetEnemies
            };
            Originals[key] = original;
        }

        // A vanilla rate R with multiplier 2 gives 2R. Setting the multiplier back to 1 restores R
        // exactly.
        turret.m_turnRate = original.TurnRate * _turnSpeed.Value;
        // m_horizontalAngle is a half-width: a cone of 180 gives 90 each side, and 360 gives 180.
        // Turrets whose captured TargetEnemies is false keep their own value.
        turret.m_horizontalAngle = original.TargetEnemies ? _coneDegrees.Value * 0.5f : original.HorizontalAngle;

        // The turret fires once the dot product of its rotation and the aimed rotation reaches this value.
        turret.m_shootWhenAimDiff = _smartAim.Value
            ? Mathf.Cos(_aimTolerance.Value * 0.5f * Mathf.Deg2Rad)
            : original.ShootWhenAimDiff;

        // With friendly fire off, the players' ballistas stop targeting players and tamed creatures.
        bool friendly = !_noFriendlyFire.Value || !original.TargetEnemies;
        // friendly is false only for a players' turret with NoFriendlyFire on, and then all three
        // flags go off. In every other case each flag returns to its captured value.
        turret.m_targetPlayers = original.TargetPlayers && friendly;
        turret.m_targetTamed = original.TargetTamed && friendly;
        turret.m_targetTamedConfig = original.TargetTamedConfig && friendly;
    }

    internal static void ApplyToLoaded()
    {
        // Covers every loaded turret, enemy ones included; Apply tells them apart by the captured
        // TargetEnemies.
        foreach (Turret turret in Object.FindObjectsByType<Turret>(FindObjectsSortMode.None))
        {
            Apply(turret);
        }
    }

    // The list is parsed again only when the option text has changed.
    private static List<string> Ignored()
    {
        // A null entry, before Bind has run, counts as empty text.
        string source = _ignoreCreatures?.Value ?? string.Empty;
        if (!string.Equals(source, _ignoreSource, System.StringComparison.Ordinal))
        {
            _ignoreSource = source;
            IgnorePatterns.Clear();
            // For example, "Troll, Shadow*,," yields two patterns, Troll and Shadow*; blank pieces
            // are dropped.
            foreach (string entry in source.Split(','))
            {
                string name = entry.Trim();
                if (name.Length > 0)
                {
                    IgnorePatterns.Add(name);
                }
            }
        }

        return IgnorePatterns;
    }

    /// <summary>
    /// Reads IgnorePatterns as it stands, so Ignored must have run first; the creature search calls
    /// it before its loop. A trailing * turns the pattern into a case-insensitive prefix test, so
    /// Shadow* matches ShadowPerson. Any other pattern must match the whole name, ignoring case.
    /// </summary>
    private static bool IsIgnored(Character character)
    {
        string prefab = Utils.GetPrefabName(character.gameObject);
        foreach (string pattern in IgnorePatterns)
        {
            if (pattern.EndsWith("*", System.StringComparison.Ordinal)
                ? prefab.StartsWith(pattern.Substring(0, pattern.Length - 1), System.StringComparison.OrdinalIgnoreCase)
                : string.Equals(prefab, pattern, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Cached per projectile prefab. A missing prefab or a missing Projectile component counts as
    /// no drop (0).
    /// </summary>
    private static float Gravity(ItemDrop.ItemData ammo)
    {
        GameObject bolt = ammo.m_shared.m_attack.m_attackProjectile;
        if (bolt == null)
        {
            return 0f;
        }

        if (!ProjectileGravity.TryGetValue(bolt, out float gravity))
        {
            Projectile? projectile = bolt.GetComponent<Projectile>();
            gravity = projectile != null ? projectile.m_gravity : 0f;
            ProjectileGravity[bolt] = gravity;
        }

        return gravity;
    }

    // A short fixed point pass against the point being aimed at, so a target walking towards or away lands close.
    private static Vector3 AimPoint(Turret turret, Character target, ItemDrop.ItemData ammo,
        Vector3 from)
    {
        // The centre point, not the transform position, so the aim goes at the body's middle.
        Vector3 point = target.GetCenterPoint();
        float speed = ammo.m_shared.m_attack.m_projectileVel;
        if (speed <= 0f)
        {
            return point;
        }

        Vector3 velocity = target.GetVelocity() * turret.m_predictionModifier;
        Vector3 lead = point;
        float time = 0f;
        // Each pass re-times the flight to the latest lead point. Example, with a prediction
        // modifier of 1: at 30 m with bolt speed 60, the flight takes 0.5 s, and a target moving 4
        // m/s gets a lead 2 m ahead. The next pass measures to that point. It runs exactly three
        // passes, with no convergence check.
        for (int i = 0; i < 3; i++)
        {
            time = Vector3.Distance(from, lead) / speed;
            lead = point + velocity * time;
        }

        // Compensate the bolt drop instead of firing high and flat.
        lead.y += 0.5f * Gravity(ammo) * time * time;
        // Uses the flight time from the last pass: gravity 5 and a 0.5 s flight raise the point by
        // 0.625 m.
        return lead;
    }

    // The bolt leaves straight at the lead point instead of along the muzzle, as long as the muzzle is close to it.
    public static Vector3 ShotDirection(Transform eye, Turret turret)
    {
        // Called from the patched ShootProjectile, with the eye transform vanilla read forward
        // from. Without SmartAim, the field refs, a live target or ammo, it returns that same
        // forward vector.
        Vector3 muzzle = eye.forward;
        if (!On(_smartAim) || TargetRef == null || LastAmmoRef == null)
        {
            return muzzle;
        }

        Character? target = TargetRef.Invoke(turret);
        ItemDrop.ItemData? ammo = LastAmmoRef.Invoke(turret);
        if (target == null || target.IsDead() || ammo == null)
        {
            return muzzle;
        }

        Vector3 aimed = (AimPoint(turret, target, ammo, eye.position) - eye.position).normalized;

        // A larger gap means the turret is not aiming at this target, so the muzzle direction is kept.
        if (Vector3.Angle(muzzle, aimed) > _aimTolerance.Value + 5f)
        {
            // With the default tolerance of 10, the muzzle is kept once it is more than 15 degrees
            // off the aimed line.
            return muzzle;
        }

        return aimed;
    }

    /// <summary>
    /// Inserted after each read of the accuracy value in ShootProjectile, and takes that value in.
    /// Returning 0 removes the random spread.
    /// </summary>
    public static float Spread(float vanilla) => On(_noSpread) ? 0f : vanilla;

    /// <summary>
    /// Keyed by prefab name; filled by Apply and never cleared.
    /// </summary>
    private static readonly Dictionary<string, Vanilla> Originals = new();
    private static readonly List<string> IgnorePatterns = new();

    /// <summary>
    /// These three are nullable. A null GetAmmoItem makes RotationPatch run vanilla, and a null
    /// TargetRef or LastAmmoRef makes ShotDirection keep the muzzle direction.
    /// </summary>
    private static readonly System.Func<Turret, ItemDrop.ItemData>? GetAmmoItem =
        Shared.BindMethod<System.Func<Turret, ItemDrop.ItemData>>(
            AccessTools.Method(typeof(Turret), "GetAmmoItem"));

    private static readonly AccessTools.FieldRef<Turret, Character?>? TargetRef =
        Shared.FieldRef<Turret, Character?>("m_target");

    private static readonly AccessTools.FieldRef<Turret, ItemDrop.ItemData?>? LastAmmoRef =
        Shared.FieldRef<Turret, ItemDrop.ItemData?>("m_lastAmmo");

    /// <summary>
    /// Keyed by the projectile prefab object, filled lazily by Gravity.
    /// </summary>
    private static readonly Dictionary<GameObject, float> ProjectileGravity = new();

    // Every new or loaded turret is measured against its own prefab so returning to vanilla is always possible.
    [HarmonyPatch(typeof(Turret), nameof(Turret.Awake))]
    private static class AwakePatch
    {
        private static void Postfix(Turret __instance) => Apply(__instance);
    }

    // Marks the turret's target search for the creature search patch below.
    [HarmonyPatch(typeof(Turret), nameof(Turret.UpdateTarget))]
    private static class UpdateTargetPatch
    {
        /// <summary>
        /// Finalizer clears the flag even if UpdateTarget throws, so later searches by creature AI
        /// do not get the turret filtering.
        /// </summary>
        private static void Prefix() => _scanning = true;
        private static void Finalizer() => _scanning = false;
    }

    // This is the whole of BaseAI.FindClosestCreature with one extra test on the candidate: during a turret's
    // search the configured creatures are left out.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindClosestCreature))]
    private static class FindTargetPatch
    {
        /// <summary>
        /// Returning true runs the vanilla search; returning false with __result set replaces it.
        /// </summary>
        private static bool Prefix(Transform me, Vector3 eyePoint, float hearRange, float viewRange,
            float viewAngle, bool alerted, bool mistVision, bool passiveAggresive, bool includePlayers,
            bool includeTamed, bool includeEnemies, List<Character>? onlyTargets, ref Character? __result)
        {
            // Calling Ignored() here also refreshes IgnorePatterns before IsIgnored reads it in
            // the loop. With an empty list, the vanilla search runs unchanged.
            if (!_scanning || _replaced || Ignored().Count == 0)
            {
                return true;
            }

            // With passive mobs an enemy turret that has not been damaged picks no target.
            if (!includeEnemies && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs))
            {
                WearNTear? wnt = me.GetComponent<WearNTear>();
                if (wnt != null && wnt.GetHealthPercentage() == 1f)
                {
                    __result = null;
                    return false;
                }
            }

            Character? best = null;
            float bestDistance = 99999f;
            // Squared once so each candidate compares against sqrMagnitude: a hear range of 20 and
            // a view range of 40 give 1600.
            float range = Mathf.Max(hearRange, viewRange);
            range *= range;

            foreach (Character character in Character.GetAllCharacters())
            {
                bool player = character is Player;
                if (!includePlayers && player)
                {
                    continue;
                }

                // With includeEnemies false, only players get past this test.
                if (!includeEnemies && !player)
                {
                    continue;
                }

                if (!includeTamed && character.IsTamed())
                {
                    continue;
                }

                if ((character.transform.position - me.position).sqrMagnitude > range)
                {
                    continue;
                }

                // Matches on the display name m_name. A null or empty list lets every candidate
                // through.
                if (onlyTargets is { Count: > 0 } && !onlyTargets.Exists(target => target.m_name == character.m_name))
                {
                    continue;
                }

                if (character.IsDead())
                {
                    continue;
                }

                // A configured creature is left alone, but the turret may still aim at players that are around it.
                if (!player && IsIgnored(character))
                {
                    continue;
                }

                BaseAI? ai = character.GetBaseAI();
                if (ai != null && ai.IsSleeping())
                {
                    continue;
                }

                if (!BaseAI.CanSenseTarget(me, eyePoint, hearRange, viewRange, viewAngle, alerted, mistVision,
                        character, passiveAggresive, false))
                {
                    continue;
                }

                // Only a strictly closer candidate replaces the best. At equal distance the one
                // found first stays.
                float distance = Vector3.Distance(character.transform.position, me.position);
                if (distance >= bestDistance && best != null)
                {
                    continue;
                }

                best = character;
                bestDistance = distance;
            }

            // Null when no candidate passed every test.
            __result = best;
            return false;
        }
    }

    // A copy of the vanilla turret rotation with the aim point ahead of its target.
    [HarmonyPatch(typeof(Turret), nameof(Turret.UpdateTurretRotation))]
    private static class RotationPatch
    {
        /// <summary>
        /// The triple-underscore parameters are the turret's private fields, supplied by Harmony;
        /// the ref ones are written back to the turret.
        /// </summary>
        private static bool Prefix(Turret __instance, ZNetView ___m_nview, Character ___m_target,
            ref ItemDrop.ItemData ___m_lastAmmo, ref float ___m_scan, ref Quaternion ___m_lastRotation,
            Quaternion ___m_baseBodyRotation, Quaternion ___m_baseNeckRotation, ref float ___m_aimDiffToTarget)
        {
            // Without SmartAim or the bound ammo method, vanilla rotation runs instead.
            if (!On(_smartAim) || GetAmmoItem == null)
            {
                return true;
            }

            // While cooling down, the body keeps its rotation and m_aimDiffToTarget keeps its last
            // value.
            if (__instance.IsCoolingDown())
            {
                return false;
            }

            float fixedDeltaTime = Time.fixedDeltaTime;
            Transform root = __instance.transform;

            bool hasTarget = ___m_target != null && __instance.HasAmmo();
            Vector3 lookDir;
            if (hasTarget)
            {
                if (___m_lastAmmo == null)
                {
                    ___m_lastAmmo = GetAmmoItem.Invoke(__instance);
                }

                // Ammo that cannot be resolved zeroes the stored ammo count in the ZDO, and the
                // rotation is skipped for this step.
                if (___m_lastAmmo == null)
                {
                    ZLog.LogWarning("Turret had invalid ammo, resetting ammo");
                    ___m_nview.GetZDO().Set(ZDOVars.s_ammo, 0);
                    return false;
                }

                Vector3 from = __instance.m_eye.transform.position;
                lookDir = AimPoint(__instance, ___m_target!, ___m_lastAmmo, from) - from;
            }
            else if (!__instance.HasAmmo())
            {
                // Without ammo the turret looks ahead and slightly down.
                lookDir = root.forward + new Vector3(0.0f, -0.3f, 0.0f);
            }
            else
            {
                // m_scan runs from 0 to twice m_noTargetScanRate. The sign below flips halfway, so
                // an idle turret sweeps between +m_horizontalAngle and -m_horizontalAngle of its
                // base yaw.
                ___m_scan += fixedDeltaTime;
                if (___m_scan > __instance.m_noTargetScanRate * 2f)
                {
                    ___m_scan = 0.0f;
                }

                lookDir = Quaternion.Euler(0.0f, root.rotation.eulerAngles.y
                    + (___m_scan - __instance.m_noTargetScanRate > 0.0 ? 1 : -1) * __instance.m_horizontalAngle,
                    0.0f) * Vector3.forward;
            }

            lookDir.Normalize();
            Quaternion lookRot = Quaternion.LookRotation(lookDir, Vector3.up);
            Vector3 localRotation = lookRot.eulerAngles;
            float num = root.rotation.eulerAngles.y;
            // The yaw is made relative to the turret's base so it can be checked against the
            // half-width.
            localRotation.y -= num;
            if (__instance.m_horizontalAngle >= 0.0)
            {
                // Wrapped into -180..180: a relative yaw of 300 becomes -60, and with a half-width
                // of 50 it is clamped to -50. At a half-width of 180 no clamp ever applies.
                float eulerY = localRotation.y;
                if (eulerY > 180.0)
                {
                    eulerY -= 360f;
                }
                else if (eulerY < -180.0)
                {
                    eulerY += 360f;
                }

                if (eulerY > __instance.m_horizontalAngle)
                {
                    // The base yaw is added back, because eulerAngles is set in world terms.
                    localRotation = new Vector3(localRotation.x, __instance.m_horizontalAngle + num,
                        localRotation.z);
                    lookRot.eulerAngles = localRotation;
                }
                else if (eulerY < -__instance.m_horizontalAngle)
                {
                    localRotation = new Vector3(localRotation.x, -__instance.m_horizontalAngle + num,
                        localRotation.z);
                    lookRot.eulerAngles = localRotation;
                }
            }

            Transform body = __instance.m_turretBody.transform;
            // Turns smoothly toward lookRot by at most m_turnRate times the fixed step, so the
            // turn speed multiplier from Apply takes effect here.
            Quaternion rotation = Utils.RotateTorwardsSmooth(body.rotation, lookRot, ___m_lastRotation,
                __instance.m_turnRate * fixedDeltaTime, __instance.m_lookAcceleration,
                __instance.m_lookDeacceleration, __instance.m_lookMinDegreesDelta);
            ___m_lastRotation = body.rotation;
            body.rotation = ___m_baseBodyRotation * rotation;
            __instance.m_turretNeck.transform.rotation = ___m_baseNeckRotation
                * Quaternion.Euler(0, body.rotation.eulerAngles.y, body.rotation.eulerAngles.z);
            // Quaternion.Dot gives the cosine of half the angle between two rotations, which is
            // why Apply halves the tolerance: 10 degrees gives cos 5°, about 0.996. With no target
            // it is -1, so the turret never fires.
            ___m_aimDiffToTarget = hasTarget ? Quaternion.Dot(rotation, lookRot) : -1f;
            return false;
        }
    }

    // The shot direction goes through ShotDirection and the accuracy through Spread; the players' bolts are marked
    // and, with homing on, steered towards their target.
    [HarmonyPatch(typeof(Turret), nameof(Turret.ShootProjectile))]
    private static class ShootPatch
    {
        /// <summary>
        /// Only the first Transform.forward call is replaced. The eye transform already on the
        /// stack becomes ShotDirection's first argument, and the inserted ldarg_0 (the turret) its
        /// second. Every load of m_projectileAccuracy is followed by a call to Spread, which takes
        /// the loaded value and leaves the one used.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo eyeForward = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.forward));
            FieldInfo accuracy = AccessTools.Field(typeof(Attack), nameof(Attack.m_projectileAccuracy));
            MethodInfo shotDirection = AccessTools.Method(typeof(Ballista), nameof(ShotDirection));
            MethodInfo spread = AccessTools.Method(typeof(Ballista), nameof(Spread));

            List<CodeInstruction> list = new(instructions);
            bool direction = false;
            bool spreadDone = false;
            for (int i = 0; i < list.Count; i++)
            {
                if (!direction && list[i].Calls(eyeForward))
                {
                    list[i] = new CodeInstruction(OpCodes.Call, shotDirection).MoveLabelsFrom(list[i]);
                    list.Insert(i, new CodeInstruction(OpCodes.Ldarg_0));
                    i++;
                    direction = true;
                }
                else if (list[i].LoadsField(accuracy))
                {
                    list.Insert(i + 1, new CodeInstruction(OpCodes.Call, spread));
                    i++;
                    spreadDone = true;
                }
            }

            // If either site is not found, the partly changed method is still returned and the
            // missing part keeps vanilla behaviour.
            if (!direction || !spreadDone)
            {
                Shared.Log.LogWarning("QUAVETO: Turret.ShootProjectile layout changed; ballista shot direction or spread stays vanilla.");
            }

            return list;
        }

        private static void Postfix(Turret __instance, GameObject ___m_lastProjectile, Character ___m_target)
        {
            // Marks bolts from turrets whose current m_targetEnemies is true, and the GetComponent
            // check keeps one marker per bolt. Marking does not check _replaced; the damage patch
            // does, through On.
            if (___m_lastProjectile != null && __instance.m_targetEnemies
                && ___m_lastProjectile.GetComponent<OwnBolt>() == null)
            {
                ___m_lastProjectile.AddComponent<OwnBolt>();
            }

            if (!On(_homing) || ___m_lastProjectile == null || ___m_target == null)
            {
                return;
            }

            Projectile? projectile = ___m_lastProjectile.GetComponent<Projectile>();
            if (projectile != null)
            {
                // A homing component is added per shot, locked to the target the turret had at
                // firing time.
                ___m_lastProjectile.AddComponent<BoltHoming>().Setup(projectile, ___m_target);
            }
        }
    }

    // Turns a bolt within HomingRange of its target towards it, at most HomingDegreesPerSecond.
    private sealed class BoltHoming : MonoBehaviour
    {
        /// <summary>
        /// Gives a ref to m_vel so the bolt's flight velocity can be changed in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Vector3>? Velocity =
            Shared.FieldRef<Projectile, Vector3>("m_vel");

        private static readonly AccessTools.FieldRef<Projectile, bool>? DidHit =
            Shared.FieldRef<Projectile, bool>("m_didHit");

        private Projectile? _projectile;
        private Character? _target;

        internal void Setup(Projectile projectile, Character target)
        {
            _projectile = projectile;
            _target = target;
        }

        private void FixedUpdate()
        {
            // Removes itself once the target is gone or dead, the bolt has hit, or a field ref is
            // missing. After that the bolt flies on unguided.
            if (Velocity == null || DidHit == null || _projectile == null || _target == null || _target.IsDead()
                || DidHit.Invoke(_projectile))
            {
                Destroy(this);
                return;
            }

            Vector3 toTarget = _target.GetCenterPoint() - transform.position;
            float range = _homingRange.Value;
            // Outside HomingRange nothing changes, but the component stays, so a bolt closing in
            // starts homing later.
            if (toTarget.sqrMagnitude > range * range)
            {
                return;
            }

            ref Vector3 velocity = ref Velocity.Invoke(_projectile);
            float speed = velocity.magnitude;
            if (speed < 0.01f)
            {
                return;
            }

            // At 65 degrees per second and a 0.02 s step, the bolt may turn 1.3 degrees per step.
            // Only the direction turns; the speed is restored to its prior magnitude.
            float maxTurn = _homingDegrees.Value * Mathf.Deg2Rad * Time.fixedDeltaTime;
            velocity = Vector3.RotateTowards(velocity / speed, toTarget.normalized, maxTurn, 0f) * speed;
        }
    }

    // Marks a bolt shot by a players' ballista.
    private sealed class OwnBolt : MonoBehaviour
    {
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static class BoltHitPatch
    {
        /// <summary>
        /// The flag is set before OnHit, so a Damage call made during the hit can read it.
        /// Finalizer clears it even if OnHit throws.
        /// </summary>
        private static void Prefix(Projectile __instance) =>
            _ownBoltHit = __instance != null && __instance.GetComponent<OwnBolt>() != null;

        private static void Finalizer() => _ownBoltHit = false;
    }

    // With friendly fire off, a players' bolt does not hurt players or tamed creatures.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class FriendlyFirePatch
    {
        /// <summary>
        /// Returns false, which skips the damage, only when all of these hold: a turret hit, a
        /// marked bolt, the option on, and a player or tamed victim. Every other case runs the
        /// vanilla damage.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit) =>
            hit == null || hit.m_hitType != HitData.HitType.Turret || !_ownBoltHit || !On(_noFriendlyFire)
            || (!__instance.IsPlayer() && !__instance.IsTamed());
    }

    /// <summary>
    /// Holds a prefab's turret values as captured before any change; every Apply is computed from
    /// these.
    /// </summary>
    private struct Vanilla
    {
        public float TurnRate;
        public float ShootWhenAimDiff;
        public float HorizontalAngle;
        public bool TargetPlayers;
        public bool TargetTamed;
        public bool TargetTamedConfig;
        public bool TargetEnemies;
    }
}

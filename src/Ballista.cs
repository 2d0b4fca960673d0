using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// Ballista improvements:
///  - players' ballistas never hit players and their tamed creatures, and their bolts do not harm them
///    (enemy ballistas of the fortresses still shoot at players);
///  - smart aim: vanilla predicts only with the horizontal distance, so on different heights the ballista
///    missed; here the aim point accounts for target height and bolt gravity while turning, and firing
///    waits until it is lined up;
///  - faster turning, optional sector width;
///  - bolts like in a shooting gallery: no random spread, and a bolt close to its target turns towards it
///    a little so that dodging targets are still hit;
///  - bolts hit about like the black metal crossbow, in a configurable percent of its shot, and fly
///    faster (Crossbows.Apply).
/// </summary>
internal static class Ballista
{
    // Turrets backed up when this mod took charge, per prefab name, restored when it steps aside.
    private static readonly Dictionary<string, Vanilla> Originals = new();

    // Each ballista bolt's game damage and flight speed, kept before they are changed.
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, HitData.DamageTypes> GameDamage = new();
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, float> GameSpeed = new();
    private static readonly string[] Bolts =
        { "TurretBoltWood", "TurretBoltBone", "TurretBolt", "TurretBoltFlametal", "TurretBoltBloodgold" };

    private static bool _replaced;
    private static ConfigEntry<bool> _noFriendlyFire, _smartAim, _noSpread, _homing;
    private static ConfigEntry<float> _aimTolerance, _homingDegrees, _homingRange;
    private static ConfigEntry<float> _turnSpeed, _coneDegrees, _boltDamage, _boltSpeed;
    private static ConfigEntry<string> _ignoreCreatures;

    // The bolt the damage setting is stated for: the black metal one, measured against the black
    // metal crossbow.
    private const string ReferenceBolt = "TurretBolt";
    private const int BoltTier = 4;

    private static readonly Func<Turret, ItemDrop.ItemData> GetAmmoItem =
        Shared.BindMethod<Func<Turret, ItemDrop.ItemData>>(AccessTools.Method(typeof(Turret), "GetAmmoItem"));

    private static readonly AccessTools.FieldRef<Turret, Character> TargetRef = Shared.FieldRef<Turret, Character>("m_target");
    private static readonly AccessTools.FieldRef<Turret, ItemDrop.ItemData> LastAmmoRef = Shared.FieldRef<Turret, ItemDrop.ItemData>("m_lastAmmo");
    /// <summary>
    /// Gravity per projectile prefab, read once from its Projectile component; a prefab without one
    /// counts as 0.
    /// </summary>
    private static readonly Dictionary<GameObject, float> ProjectileGravity = new();
    // The name list from the config, split once instead of on every scanned creature.
    private static string _ignoreSource;
    private static readonly List<string> IgnorePatterns = new();
    // Whether each creature matches, tested once per config change: turret scans run every few frames
    // and without targets the same turret would test every character of the world on each scan.
    private static readonly Dictionary<int, bool> IgnoredById = new();

    internal static void Bind(ConfigFile config)
    {
        // When another mod has taken over ballistas, the aim, targeting, spread and homing parts
        // stay inactive. Bolt damage and speed are still applied.
        _replaced = Shared.Replaced("com.modder.reballista", "ballista aim and targeting");
        _noFriendlyFire = config.BindConfig("Ballista", "NoFriendlyFire", true,
            "EN: When true, the players' ballistas (those that shoot monsters) never target players or tamed creatures, "
            + "and their bolts do not hurt them. The charred ballistas of the Ashlands fortresses are enemies and still "
            + "shoot at players. "
            + "RU: Если true, баллисты игроков (те, что стреляют по монстрам) никогда не целятся в игроков и прирученных, "
            + "а их болты им не вредят. Обугленные баллисты крепостей Пепельных земель — враги и по-прежнему стреляют по игрокам.",
            synced: true, order: 2);
        _smartAim = config.BindConfig("Ballista", "SmartAim", true,
            "EN: When true, ballistas lead moving targets correctly (vanilla ignores height in the calculation), allow for "
            + "bolt drop, aim at the body centre so small creatures are not overshot, and shoot only when lined up "
            + "(AimToleranceDegrees). "
            + "RU: Если true, баллисты правильно берут упреждение (ваниль не учитывает высоту), учитывают падение болта, "
            + "целятся в центр тела, чтобы не перелетать мелких мобов, и стреляют, только когда навелись (AimToleranceDegrees).",
            synced: true, order: 3);
        _aimTolerance = config.BindConfig("Ballista", "AimToleranceDegrees", 10f,
            "EN: With SmartAim, how far off in degrees the ballista may still be when it fires; the bolt itself leaves "
            + "straight at the lead point. Vanilla waits until it is within about 2. "
            + "RU: При SmartAim на сколько градусов баллиста может ещё не довернуть, когда стреляет; сам болт летит "
            + "точно в точку упреждения. Ваниль ждёт, пока не довернёт до примерно 2.",
            synced: true, order: 4, acceptableValues: new AcceptableValueRange<float>(1f, 60f));
        _noSpread = config.BindConfig("Ballista", "NoSpread", true,
            "EN: When true, bolts fly without vanilla's random spread. "
            + "RU: Если true, болты летят без ванильного случайного разброса.",
            synced: true, order: 5);
        _homing = config.BindConfig("Ballista", "Homing", true,
            "EN: When true, a bolt close to its target turns towards it in flight a little (HomingDegreesPerSecond), "
            + "so dodging targets are still hit. "
            + "RU: Если true, болт рядом с целью слегка доворачивает к ней в полёте (HomingDegreesPerSecond), "
            + "так что увёртливые цели тоже поражаются.",
            synced: true, order: 6);
        _homingDegrees = config.BindConfig("Ballista", "HomingDegreesPerSecond", 65f,
            "EN: How fast a homing bolt may turn, in degrees per second. "
            + "RU: Как быстро самонаводящийся болт может поворачивать, градусов в секунду.",
            synced: true, order: 7, acceptableValues: new AcceptableValueRange<float>(1f, 720f));
        _homingRange = config.BindConfig("Ballista", "HomingRange", 25f,
            "EN: Distance to the target in meters from which a bolt starts homing. "
            + "RU: С какого расстояния до цели в метрах болт начинает доворачивать.",
            synced: true, order: 8, acceptableValues: new AcceptableValueRange<float>(1f, 200f));
        _turnSpeed = config.BindConfig("Ballista", "TurnSpeedMultiplier", 2f,
            "EN: How much faster ballistas turn than in vanilla. 1 is vanilla. "
            + "RU: Во сколько раз баллисты поворачиваются быстрее, чем в ванили. 1 — ваниль.",
            synced: true, order: 9, acceptableValues: new AcceptableValueRange<float>(0.5f, 10f));
        _coneDegrees = config.BindConfig("Ballista", "ConeDegrees", 180f,
            "EN: Width in degrees of the sector your ballistas cover, centred on the way they faced when built: they "
            + "turn and pick targets only inside it. Vanilla is 100 (50 each side), 180 is the whole front half, 360 "
            + "all around. The sector is drawn while you place a ballista or point the hammer at one. Enemy ballistas "
            + "keep theirs. "
            + "RU: Ширина сектора ваших баллист в градусах, по центру — направление, в котором их поставили: поворачиваются "
            + "и ищут цели они только внутри него. Ваниль 100 (по 50 в каждую сторону), 180 — вся передняя половина, 360 — "
            + "вокруг. Сектор рисуется, когда ставите баллисту или наводите на неё молот. Вражеские баллисты не меняются.",
            synced: true, order: 10, acceptableValues: new AcceptableValueRange<float>(10f, 360f));
        _ignoreCreatures = config.BindConfig("Ballista", "IgnoreCreatures",
            "ShadowPerson",
            "EN: Creatures ballistas never aim at, by prefab name, comma separated; a trailing * matches any ending. "
            + "By default the Deep North's Shadows (ShadowPerson): bolts never killed them, so ballistas kept shooting "
            + "at them and wasted ammo. Empty = vanilla targets. "
            + "RU: Мобы, в которых баллисты никогда не целятся, по имени префаба через запятую; * в конце — любое окончание. "
            + "По умолчанию Тени Дальнего севера (ShadowPerson): болты их не убивали, и баллисты стреляли по ним без конца, "
            + "тратя снаряды. Пусто = цели как в ванили.",
            synced: true, order: 11);
        _boltDamage = config.BindConfig("Ballista", "BoltDamagePercent", 187.5f,
            "EN: Damage of the black metal ballista bolt in percent of a black metal crossbow's shot (crossbow plus "
            + "black metal bolt, [Crossbows] and [Bolts]); 187.5 hits 1.875 times as hard as the crossbow. The "
            + "other ballista bolts (wood, bone, flametal, blood gold) keep the game's proportion to it. They take "
            + "the black metal tier's percent of [Balance.Gear] like the crossbow. 0 = the game's damage. The server "
            + "value wins. "
            + "RU: Урон снаряда баллисты из чёрного металла в процентах от выстрела арбалета из чёрного металла (арбалет "
            + "плюс болт из чёрного металла, [Crossbows] и [Bolts]); 187,5 — в 1,875 раза сильнее арбалета. Остальные "
            + "снаряды баллисты (деревянный, костяной, огнеметаллический, из кровавого золота) сохраняют игровую пропорцию "
            + "к нему. Процент тира чёрного металла из [Balance.Gear] ложится на них как на арбалет. 0 — урон как в игре. "
            + "Решает сервер.",
            synced: true, order: 12, acceptableValues: new AcceptableValueRange<float>(0f, 1000f));
        Shared.ForceOnce(_boltDamage, (float)_boltDamage.DefaultValue, "2.0.74");
        _boltDamage.SettingChanged += (_, _) => Crossbows.Apply();
        _boltSpeed = config.BindConfig("Ballista", "BoltSpeedPercent", 140f,
            "EN: Flight speed of every ballista bolt in percent of the game's (140 = 40% faster); the aim's lead "
            + "follows it. The server value wins. "
            + "RU: Скорость полёта всех снарядов баллисты в процентах от игровой (140 — на 40% быстрее); упреждение "
            + "прицела учитывает её. Решает сервер.",
            synced: true, order: 13, acceptableValues: new AcceptableValueRange<float>(50f, 400f));
        _boltSpeed.SettingChanged += (_, _) => Crossbows.Apply();

        // These settings are stored on each turret, so loaded ones are updated at once. Spread,
        // homing and the ignore list are read live on each use.
        _noFriendlyFire.SettingChanged += (_, _) => ApplyToLoaded();
        _smartAim.SettingChanged += (_, _) => ApplyToLoaded();
        _aimTolerance.SettingChanged += (_, _) => ApplyToLoaded();
        _turnSpeed.SettingChanged += (_, _) => ApplyToLoaded();
        _coneDegrees.SettingChanged += (_, _) => ApplyToLoaded();
    }

    // -------------------- damage and speed of the ballista bolts --------------------

    /// <summary>
    /// Sets the five bolts: the black metal one hits at the setting percent of the black metal crossbow
    /// (crossbow plus black metal bolt — of whatever the crossbows are set to now), the other four keep
    /// the game's proportion to it. Every bolt's flight speed is set on the shared attack too (the
    /// rotation reads it for the lead).
    /// </summary>
    internal static void ApplyDamage()
    {
        // Without an ObjectDB there are no item prefabs to change yet.
        if (ObjectDB.instance is null) return;

        var shared = new ItemDrop.ItemData.SharedData[Bolts.Length];
        for (var i = 0; i < Bolts.Length; i++)
        {
            shared[i] = ObjectDB.instance.GetItemPrefab(Bolts[i])?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // The game damage is stored only the first time a bolt is seen, so later calls scale
            // from it and never from an already scaled value.
            if (shared[i] != null && !GameDamage.ContainsKey(shared[i]))
                GameDamage[shared[i]] = shared[i].m_damages.Clone();
        }

        // A bolt prefab missing from the ObjectDB leaves a null entry, which is skipped below and
        // leaves the factor at 1 when it is the reference.
        var reference = shared[Array.IndexOf(Bolts, ReferenceBolt)];
        var target = Mathf.Clamp(_boltDamage?.Value ?? 187.5f, 0f, 1000f);
        // A non-null reference was stored in GameDamage by the loop above, so the lookup cannot
        // miss.
        var referenceTotal = reference != null ? Total(GameDamage[reference]) : 0f;
        // The scale maps the game's black metal bolt total onto the crossbow shot. For example, a
        // crossbow plus bolt of 100, a setting of 187.5 and a game total of 150 give 1.875 × 100 /
        // 150 = 1.25. The same factor goes on all five bolts, so their ratios stay the game's. A
        // setting of 0 or a missing reference keeps factor 1.
        var factor = target > 0f && referenceTotal > 0f
            ? (Crossbows.BlackmetalDamage + Crossbows.BlackMetalBoltDamage) * target / 100f / referenceTotal
            : 1f;

        // The clamp repeats the setting's range, and the default stands in when Bind has not run.
        var speedFactor = Mathf.Clamp(_boltSpeed?.Value ?? 140f, 50f, 400f) / 100f;
        foreach (var data in shared)
        {
            if (data is null) continue;
            var damages = GameDamage[data].Clone();
            damages.Modify(factor);
            data.m_damages = damages;
            if (data.m_attack is not null)
            {
                // Same rule for speed: the stored game value is the base, so repeated calls do not
                // compound the factor.
                if (!GameSpeed.TryGetValue(data, out var gameVel))
                    GameSpeed[data] = gameVel = data.m_attack.m_projectileVel;
                data.m_attack.m_projectileVel = gameVel * speedFactor;
            }
        }
    }

    /// <summary>
    /// Chop and pickaxe damage are not part of this sum.
    /// </summary>
    private static float Total(HitData.DamageTypes d) =>
        d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost
        + d.m_lightning + d.m_poison + d.m_spirit;

    // -------------------- turret settings --------------------

    private static void Apply(Turret turret)
    {
        if (turret == null || _replaced || _turnSpeed == null || _coneDegrees == null) return;
        var prefab = Utils.GetPrefabName(turret.gameObject);
        // The values are kept once per prefab and read back on every call, so applying again to an
        // already changed turret, after a setting change, never multiplies the turn rate twice.
        if (!Originals.TryGetValue(prefab, out var vanilla))
        {
            vanilla = new Vanilla
            {
                TurnRate = turret.m_turnRate,
                ShootWhenAimDiff = turret.m_shootWhenAimDiff,
                HorizontalAngle = turret.m_horizontalAngle,
                TargetPlayers = turret.m_targetPlayers,
                TargetTamed = turret.m_targetTamed,
                TargetTamedConfig = turret.m_targetTamedConfig,
                TargetEnemies = turret.m_targetEnemies,
            };
            Originals[prefab] = vanilla;
        }

        turret.m_turnRate = vanilla.TurnRate * _turnSpeed.Value;
        // Only turrets that target enemies, the players' ones, get the sector. The game's angle is
        // per side, so 180 gives 90 each way and 360 gives 180.
        turret.m_horizontalAngle = vanilla.TargetEnemies ? _coneDegrees.Value * 0.5f : vanilla.HorizontalAngle;
        // The game compares this with Quaternion.Dot of the current and wanted rotations, which is
        // the cosine of half the angle between them, so the setting is halved first: 10 degrees
        // gives cos(5°) ≈ 0.9962, and 60 gives cos(30°) ≈ 0.866.
        turret.m_shootWhenAimDiff = _smartAim.Value
            ? Mathf.Cos(_aimTolerance.Value * 0.5f * Mathf.Deg2Rad)
            : vanilla.ShootWhenAimDiff;
        // Player and tamed targeting is cleared only for enemy-targeting turrets while the guard
        // is on; hostile turrets keep the game's flags.
        var hurtPlayers = !_noFriendlyFire.Value || !vanilla.TargetEnemies;
        turret.m_targetPlayers = vanilla.TargetPlayers && hurtPlayers;
        turret.m_targetTamed = vanilla.TargetTamed && hurtPlayers;
        turret.m_targetTamedConfig = vanilla.TargetTamedConfig && hurtPlayers;
    }

    internal static void ApplyToLoaded()
    {
        // Only loaded, active turrets are found; others get the settings from the Awake patch.
        foreach (var turret in UnityEngine.Object.FindObjectsByType<Turret>(FindObjectsSortMode.None))
            Apply(turret);
    }

    // -------------------- targets --------------------

    private static List<string> Ignored()
    {
        var source = _ignoreCreatures?.Value ?? "";
        if (!string.Equals(source, _ignoreSource, StringComparison.Ordinal))
        {
            _ignoreSource = source;
            IgnorePatterns.Clear();
            foreach (var part in source.Split(','))
            {
                var pattern = part.Trim();
                // Empty entries, for example from ",," or a trailing comma, are dropped.
                if (pattern.Length > 0) IgnorePatterns.Add(pattern);
            }
        }
        return IgnorePatterns;
    }

    private static bool InTargets(List<Character> targets, Character item)
    {
        foreach (var character in targets)
            if (character != null && character.m_name == item.m_name) return true;
        return false;
    }

    private static string _ignoredFor;

    private static bool IsIgnored(Character character)
    {
        // _ignoreSource gets a new string only when Ignored() sees changed text, so a new
        // reference means a new list. The 512 cap bounds the cache, since ids of despawned
        // characters stay in it otherwise.
        if (!ReferenceEquals(_ignoredFor, _ignoreSource) || IgnoredById.Count > 512)
        {
            _ignoredFor = _ignoreSource;
            IgnoredById.Clear();
        }
        var id = character.GetInstanceID();
        if (!IgnoredById.TryGetValue(id, out var ignored))
            IgnoredById[id] = ignored = MatchesIgnored(character);
        return ignored;
    }

    private static bool MatchesIgnored(Character character)
    {
        var prefab = Utils.GetPrefabName(character.gameObject);
        foreach (var pattern in IgnorePatterns)
        {
            // A trailing * turns the entry into a case-insensitive prefix match, so a lone "*"
            // matches every prefab.
            if (pattern.EndsWith("*", StringComparison.Ordinal)
                    ? prefab.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(prefab, pattern, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // -------------------- IL helpers --------------------

    /// <summary>
    /// Replaces every ZLog.Log(object) call with a pop of its argument, so the turret methods write no
    /// log lines.
    /// </summary>
    private static void DropLogs(List<CodeInstruction> codes)
    {
        // ZLog.Log(object) takes one argument and returns nothing, so a pop in its place keeps the
        // stack balanced.
        var log = AccessTools.Method(typeof(ZLog), nameof(ZLog.Log), new[] { typeof(object) });
        for (var i = 0; i < codes.Count; i++)
            if (log != null && codes[i].Calls(log))
                codes[i] = new CodeInstruction(OpCodes.Pop).MoveLabelsFrom(codes[i]);
    }

    // -------------------- projectile physics --------------------

    private static readonly AccessTools.FieldRef<Projectile, Vector3> Velocity =
        Shared.FieldRef<Projectile, Vector3>("m_vel");
    private static readonly AccessTools.FieldRef<Projectile, bool> DidHit =
        Shared.FieldRef<Projectile, bool>("m_didHit");

    private static float Gravity(ItemDrop.ItemData ammo)
    {
        var prefab = ammo.m_shared.m_attack.m_attackProjectile;
        if (prefab == null) return 0f;
        if (!ProjectileGravity.TryGetValue(prefab, out var g))
        {
            var projectile = prefab.GetComponent<Projectile>();
            g = projectile != null ? projectile.m_gravity : 0f;
            ProjectileGravity[prefab] = g;
        }
        return g;
    }

    /// <summary>
    /// Where to rotate to be able to hit the target: the body centre, shifted by the target's
    /// displacement during the flight, flight time taken for gravity along the way.
    /// </summary>
    private static Vector3 AimPoint(Turret turret, Character target, ItemDrop.ItemData ammo, Vector3 from)
    {
        var point = target.GetCenterPoint();
        var speed = ammo.m_shared.m_attack.m_projectileVel;
        // A zero speed would divide by zero below, so the bare centre point is used.
        if (speed <= 0f) return point;

        var velocity = target.GetVelocity() * turret.m_predictionModifier;
        var aim = point;
        var time = 0f;
        // Fixed point refinement: each pass takes the flight time to the current guess and moves
        // the guess by the target's motion over that time. For example, 50 m at 100 m/s gives 0.5
        // s, and a target at 4 m/s is led by 2 m; three passes are enough for targets much slower
        // than the bolt.
        for (var i = 0; i < 3; i++)
        {
            time = Vector3.Distance(from, aim) / speed;
            aim = point + velocity * time;
        }
        // Raises the aim by the drop 0.5·g·t² over the flight time of the last pass; for example,
        // g = 5 and t = 0.5 s lift it by 0.625 m.
        aim.y += 0.5f * Gravity(ammo) * time * time;
        return aim;
    }

    /// <summary>
    /// Replacement shot direction: straight at the aim point when the turret is lined up with it.
    /// Falls back to the forward when there is no target, smart aim is off, or the aim point is too far
    /// off the forward.
    /// </summary>
    public static Vector3 ShotDirection(Transform eye, Turret turret)
    {
        var forward = eye.forward;
        if (!On(_smartAim) || TargetRef == null || LastAmmoRef == null) return forward;
        var target = TargetRef(turret);
        var ammo = LastAmmoRef(turret);
        if (target == null || target.IsDead() || ammo == null) return forward;
        var direction = (AimPoint(turret, target, ammo, eye.position) - eye.position).normalized;
        // The aimed direction is used only within the tolerance plus a 5 degree margin of the
        // barrel; with 10, a lead point more than 15 degrees off the forward sends the bolt
        // straight ahead instead.
        return Vector3.Angle(forward, direction) > _aimTolerance.Value + 5f ? forward : direction;
    }

    // -------------------- spread --------------------

    public static float Spread(float vanilla) => On(_noSpread) ? 0f : vanilla;

    private static bool On(ConfigEntry<bool> entry) => !_replaced && entry != null && entry.Value;

    /// <summary>
    /// The bolt tier of a ballista bolt: the black metal tier for each of the ballista bolts, -1 for
    /// anything else.
    /// </summary>
    internal static int AmmoTier(string prefab) => Array.IndexOf(Bolts, prefab) >= 0 ? BoltTier : -1;

    // -------------------- patches --------------------

    [HarmonyPatch(typeof(Turret), nameof(Turret.Awake))]
    private static class AwakePatch
    {
        private static void Postfix(Turret __instance) => Apply(__instance);
    }

    /// <summary>
    /// Vanilla FindClosestCreature is shared by every mob AI, so the turret call is isolated by a flag
    /// on the Turret.UpdateTarget method, which it calls only for itself.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.UpdateTarget))]
    private static class UpdateTargetPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            DropLogs(codes);
            return codes;
        }

        private static void Prefix() => _scanning = true;
        /// <summary>
        /// The finalizer clears the flag even if UpdateTarget throws, so mob AI calls of
        /// FindClosestCreature keep the game's search.
        /// </summary>
        private static void Finalizer() => _scanning = false;
    }

    private static bool _scanning;

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindClosestCreature))]
    private static class FindTargetPatch
    {
        // Same parameters as the game's method; ignored creatures are skipped before the sleep and
        // sense tests.
        private static bool Prefix(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle,
            bool alerted, bool mistVision, bool passiveAggresive, bool includePlayers, bool includeTamed,
            bool includeEnemies, List<Character> onlyTargets, ref Character __result)
        {
            // With no ignore list the game's own search runs unchanged; this copy runs only when
            // there is something to skip.
            if (!_scanning || _replaced || Ignored().Count == 0) return true;

            // With passive mobs, a turret that does not target enemies stays quiet while undamaged.
            if (!includeEnemies && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs))
            {
                var wnt = me.GetComponent<WearNTear>();
                // Only an exactly full-health turret stays quiet; any damage makes it search.
                if (wnt != null && wnt.GetHealthPercentage() == 1f)
                {
                    __result = null;
                    return false;
                }
            }

            Character closest = null;
            var best = 99999f;

            // The game's own character list, limited to what is within the hearing or view range.
            var range = Mathf.Max(hearRange, viewRange);
            // Squared distances avoid a root per character. The wider of the two ranges is only a
            // pre-filter; CanSenseTarget does the real test.
            var rangeSq = range * range;
            foreach (var character in Character.GetAllCharacters())
            {
                var isPlayer = character is Player;
                if (!includePlayers && isPlayer) continue;
                // Without enemies every non-player is skipped, so tamed creatures are considered
                // only when enemies are.
                if (!includeEnemies && !isPlayer) continue;
                if (!includeTamed && character.IsTamed()) continue;
                if ((character.transform.position - me.position).sqrMagnitude > rangeSq) continue;
                if (onlyTargets != null && onlyTargets.Count > 0 && !InTargets(onlyTargets, character)) continue;
                if (character.IsDead()) continue;
                // Players never go through the ignore list. Running it after the cheap tests keeps
                // the cache limited to candidates in range.
                if (!isPlayer && IsIgnored(character)) continue;
                var baseAI = character.GetBaseAI();
                if (baseAI != null && baseAI.IsSleeping()) continue;
                if (!BaseAI.CanSenseTarget(me, eyePoint, hearRange, viewRange, viewAngle, alerted, mistVision,
                    character, passiveAggresive)) continue;

                var distance = Vector3.Distance(character.transform.position, me.position);
                // The closest == null test makes the first sensed character win whatever the
                // starting bound.
                if (distance < best || closest == null)
                {
                    closest = character;
                    best = distance;
                }
            }
            __result = closest;
            return false;
        }
    }


    /// <summary>
    /// Vanilla rotation patch: instead of turning toward the target's horizontal direction — which on
    /// different heights leads the target along the horizontal only, so the bolt flies over its head —
    /// the turret rotates toward the aim point (height, speed and bolt gravity accounted for). Scanning
    /// without a target and the sector limit remain the game's.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.UpdateTurretRotation))]
    private static class RotationPatch
    {
        private static bool Prefix(Turret __instance, ZNetView ___m_nview, Character ___m_target,
            ref ItemDrop.ItemData ___m_lastAmmo, ref float ___m_scan, ref Quaternion ___m_lastRotation,
            Quaternion ___m_baseBodyRotation, Quaternion ___m_baseNeckRotation, ref float ___m_aimDiffToTarget)
        {
            if (!On(_smartAim) || GetAmmoItem == null) return true;

            // While cooling down nothing turns, and the aim difference keeps its last value.
            if (__instance.IsCoolingDown()) return false;
            var dt = Time.fixedDeltaTime;
            var transform = __instance.transform;
            var hasAmmo = __instance.HasAmmo();
            var hasTarget = ___m_target != null & hasAmmo;
            Vector3 direction;
            if (hasTarget)
            {
                if (___m_lastAmmo == null) ___m_lastAmmo = GetAmmoItem(__instance);

                if (___m_lastAmmo == null)
                {
                    ZLog.LogWarning("Turret had invalid ammo, resetting ammo");
                    // Clears the stored ammo count and skips this frame's rotation.
                    ___m_nview.GetZDO().Set(ZDOVars.s_ammo, 0, false);
                    return false;
                }

                var from = __instance.m_eye.transform.position;
                direction = AimPoint(__instance, ___m_target, ___m_lastAmmo, from) - from;
            }
            else if (!hasAmmo)
            {
                // Without ammo the turret droops forward and down.
                direction = transform.forward + new Vector3(0f, -0.3f, 0f);
            }
            else
            {
                ___m_scan += dt;
                if (___m_scan > __instance.m_noTargetScanRate * 2f) ___m_scan = 0f;
                // The scan timer runs from 0 to twice the rate: in the first half the turret faces
                // one sector edge, in the second half the other. With a rate of 5, 0 to 5 s faces
                // the negative side and 5 to 10 s the positive.
                direction = Quaternion.Euler(0f,
                    transform.rotation.eulerAngles.y + (___m_scan - __instance.m_noTargetScanRate > 0f ? 1 : -1) * __instance.m_horizontalAngle, 0f) * Vector3.forward;
            }

            direction.Normalize();
            var wanted = Quaternion.LookRotation(direction, Vector3.up);
            var bodyBase = __instance.m_turretBody.transform;
            var euler = wanted.eulerAngles;
            var yaw = transform.rotation.eulerAngles.y;
            // The wanted yaw is made relative to the turret base, then wrapped to -180..180 so the
            // sector test works. For example, wanted 350 with base 10 gives 340, then -20.
            euler.y -= yaw;
            // A negative angle means no sector limit.
            if (__instance.m_horizontalAngle >= 0f)
            {
                var difference = euler.y;
                if (difference > 180f) difference -= 360f;
                else if (difference < -180f) difference += 360f;
                if (difference > __instance.m_horizontalAngle)
                {
                    euler = new Vector3(euler.x, __instance.m_horizontalAngle + yaw, euler.z);
                    wanted.eulerAngles = euler;
                }
                else if (difference < -__instance.m_horizontalAngle)
                {
                    euler = new Vector3(euler.x, -__instance.m_horizontalAngle + yaw, euler.z);
                    wanted.eulerAngles = euler;
                }
            }
            var result = Utils.RotateTorwardsSmooth(bodyBase.rotation, wanted, ___m_lastRotation,
                __instance.m_turnRate * dt, __instance.m_lookAcceleration, __instance.m_lookDeacceleration, __instance.m_lookMinDegreesDelta);
            // The previous body rotation is kept for the smooth turn's acceleration on the next
            // step.
            ___m_lastRotation = bodyBase.rotation;
            bodyBase.rotation = ___m_baseBodyRotation * result;
            // The neck follows the body's yaw and roll but not its pitch.
            __instance.m_turretNeck.transform.rotation =
                ___m_baseNeckRotation * Quaternion.Euler(0, bodyBase.rotation.eulerAngles.y, bodyBase.rotation.eulerAngles.z);

            // How close the new rotation is to the wanted one: 1 once it is reached; without a target
            // it stays at the game's "far".
            ___m_aimDiffToTarget = hasTarget ? Quaternion.Dot(result, wanted) : -1f;
            return false;
        }
    }

    /// <summary>
    /// Projectile.Setup takes the shoot direction, which the game computes as the turret forward, and
    /// the spread on top of it: the first is replaced by the smart aim direction after the rotation has
    /// finished its work, the second is dropped.
    /// </summary>
    [HarmonyPatch(typeof(Turret), "ShootProjectile")]
    private static class ShootPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var forward = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.forward));
            var accuracy = AccessTools.Field(typeof(Attack), "m_projectileAccuracy");
            var shotDirection = AccessTools.Method(typeof(Ballista), nameof(ShotDirection));
            var spread = AccessTools.Method(typeof(Ballista), nameof(Spread));
            var codes = new List<CodeInstruction>(instructions);
            var aimed = false;
            var spreadFixed = false;
            for (var i = 0; i < codes.Count; i++)
            {
                // Only the first forward read is replaced. The eye transform it was read from
                // stays on the stack, and the turret is pushed after it, matching
                // ShotDirection(Transform, Turret).
                if (!aimed && codes[i].Calls(forward))
                {
                    codes[i] = new CodeInstruction(OpCodes.Call, shotDirection)
                        .MoveLabelsFrom(codes[i]);
                    codes.Insert(i, new CodeInstruction(OpCodes.Ldarg_0)); // arg0 is the turret
                    i++;
                    aimed = true;
                }
                else if (codes[i].LoadsField(accuracy))
                {
                    // Every read of the accuracy field is passed through Spread, which returns 0
                    // when spread is off.
                    codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, spread));
                    i++;
                    spreadFixed = true;
                }
            }
            DropLogs(codes);
            // If either pattern is missing, that part keeps the game's behaviour and the rest
            // still applies.
            if (!aimed || !spreadFixed)
                Shared.Log.LogWarning("QUAVETO: Turret.ShootProjectile layout changed; ballista shot direction or spread stays vanilla.");
            return codes;
        }

        /// <summary>
        /// Marks the bolt for the friendly-fire guard and lets a bolt close to its target turn towards it
        /// a little each frame while flying.
        /// </summary>
        private static void Postfix(Turret __instance, GameObject ___m_lastProjectile, Character ___m_target)
        {
            // Marks bolts of the players' ballistas (those that target enemies) for the friendly-fire guard.
            if (___m_lastProjectile != null && __instance.m_targetEnemies
                && ___m_lastProjectile.GetComponent<OwnBolt>() == null)
                ___m_lastProjectile.AddComponent<OwnBolt>();

            // Homing needs the target the turret had at the moment of the shot.
            if (!On(_homing) || ___m_lastProjectile == null || ___m_target == null) return;
            var projectile = ___m_lastProjectile.GetComponent<Projectile>();
            if (projectile != null)
                ___m_lastProjectile.AddComponent<BoltHoming>().Setup(projectile, ___m_target);
        }
    }

    /// <summary>Marks a ballista's own bolt; the Character.Damage prefix reads the mark.</summary>
    private sealed class OwnBolt : MonoBehaviour
    {
    }

    /// <summary>
    /// Sets a flag while a marked bolt's hit is processed, so the Character.Damage prefix knows the hit
    /// comes from a players' ballista.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static class BoltHitPatch
    {
        private static void Prefix(Projectile __instance)
        {
            // The flag covers only this OnHit call, so a Character.Damage run during it knows
            // which bolt caused it.
            _ownBoltHit = __instance != null && __instance.GetComponent<OwnBolt>() != null;
        }
        private static void Finalizer() => _ownBoltHit = false;
    }

    private static bool _ownBoltHit;

    /// <summary>
    /// Ballista friendly-fire guard: a turret hit from a bolt of a players' ballista never damages a
    /// player or a tamed creature. Enemy ballistas' bolts still hit.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class FriendlyFirePatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null || hit.m_hitType != HitData.HitType.Turret) return true;
            if (!_ownBoltHit || !On(_noFriendlyFire)) return true;
            // Returning false skips the game's damage for players and tamed creatures only.
            return !__instance.IsPlayer() && !__instance.IsTamed();
        }
    }

    /// <summary>
    /// Soft bolt guidance: once per physics frame the bolt's velocity is turned towards the target's
    /// centre, limited to HomingDegreesPerSecond, while the target is within HomingRange. Without access
    /// to the projectile's fields, or once the bolt hit or the target is gone, the component removes itself.
    /// </summary>
    private sealed class BoltHoming : MonoBehaviour
    {
        private Projectile _projectile;
        private Character _target;
        internal void Setup(Projectile projectile, Character target) { _projectile = projectile; _target = target; }

        private void FixedUpdate()
        {
            if (Velocity == null || DidHit == null || _projectile == null || _target == null || _target.IsDead()
                || DidHit(_projectile)) { Destroy(this); return; }
            var toTarget = _target.GetCenterPoint() - transform.position;
            var range = _homingRange.Value;
            // Outside the range the bolt keeps its course, and the range is checked again next
            // frame.
            if (toTarget.sqrMagnitude > range * range) return;

            // A ref into the projectile's field, so the assignment below changes the bolt's own
            // velocity.
            ref var velocity = ref Velocity(_projectile);
            var speed = velocity.magnitude;
            // A near-zero velocity cannot be normalised.
            if (speed < 0.01f) return;

            // The per-step limit. For example, 65 degrees per second at a 0.02 s physics step
            // allows 1.3 degrees.
            var maxTurn = _homingDegrees.Value * Mathf.Deg2Rad * Time.fixedDeltaTime;
            // A magnitude delta of 0 keeps the unit length, and multiplying by the old speed turns
            // the bolt without changing its speed.
            velocity = Vector3.RotateTowards(velocity / speed, toTarget.normalized, maxTurn, 0f) * speed;
        }
    }

    // The game's turret settings as they were before this mod changed them.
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

/*
 * Brings configured crypt and camp locations back on the server: a Game.Update postfix walks the
 * location list in batches, and for each one scans the ZDO sectors beneath it to gather its
 * spawners, chests, doors, scrap piles and surface proxy. The first sign of disturbance stores a
 * due time on the proxy ZDO. Once that time has passed and no player is near, Reset writes marks
 * onto the gathered ZDOs. The spawner and chest patches then act on those marks on whichever
 * machine owns each object. The static lists are shared scratch space that each Collect call
 * refills, so Disturbed and Reset must run right after it for the same target.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

// Locations come back: a crypt or a camp is cleared and, MinDays..MaxDays game days later, filled
// again — its creatures, and for a crypt fresh chests, its scrap piles and its gates closed again.
// Everything here runs on the server and only for a location nobody is near, so nobody sees the
// change. A location starts its stopwatch only once one of its spawners has lost its creature
// (or, in a crypt, a gate was opened or a scrap pile mined out).
internal static class LocationReset
{
    /// <summary>
    /// How a prefab is treated, resolved once per prefab hash and cached in Kinds; anything that
    /// matches no rule is Other and is ignored.
    /// </summary>
    private enum Kind
    {
        Other,
        Spawner,
        Chest,
        Door,
        Rock
    }

    /// <summary>
    /// Stored on the location's proxy ZDO as server time in seconds when the location may come
    /// back; 0 means no countdown is running.
    /// </summary>
    private const string ZdoDue = "quaveto_locResetAt";
    /// <summary>
    /// Written on a spawner at reset as ZNet time ticks and compared against the spawner's
    /// s_aliveTime.
    /// </summary>
    internal const string ZdoSpawnReset = "quaveto_spawnReset";
    /// <summary>
    /// Int flag set to 1 on crypt chests by Reset and cleared by ChestPatch once the chest has been
    /// refilled.
    /// </summary>
    internal const string ZdoRefill = "quaveto_refill";
    /// <summary>
    /// With LocationsPerTick, 60 listed locations take three ticks, so each one is checked about
    /// every 30 seconds.
    /// </summary>
    private const float TickSeconds = 10f;
    private const int LocationsPerTick = 20;
    private const float InteriorHeight = 1000f;  // interiors sit this far above their location

    /// <summary>
    /// These stay null until Bind runs; every reader falls back to the default value in that case.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<string> _crypts;
    private static ConfigEntry<int> _cryptMinDays;
    private static ConfigEntry<int> _cryptMaxDays;
    private static ConfigEntry<bool> _cryptPiles;
    private static ConfigEntry<string> _camps;
    private static ConfigEntry<int> _campMinDays;
    private static ConfigEntry<int> _campMaxDays;
    private static ConfigEntry<float> _playerDistance;
    private static ConfigEntry<float> _campMargin;

    /// <summary>
    /// Registers the ten LocationReset settings. A min-days value above its max-days value is not
    /// rejected here; Process raises max to min instead.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        _enabled = config.BindConfig("LocationReset", "Enabled", true,
            "EN: When true, cleared locations fill up again MinDays..MaxDays game days after their first creature dies (or a crypt's gate is opened): crypts with their creatures, fresh chest loot, their muddy scrap piles and their gate locked again, camps with their creatures only. A location resets only while no player is near it. False = vanilla. The server value wins. RU: Если true, зачищенные локации заселяются снова через MinDays..MaxDays игровых дней после того, как там погиб первый моб (или открыли ворота склепа): склепы — с мобами, новым лутом в сундуках, кучами грязного лома и снова запертыми воротами, лагеря — только с мобами. Локация обновляется, только пока рядом нет игроков. False — ваниль. Решает сервер.",
            true, 1);
        _crypts = config.BindConfig("LocationReset", "Crypts", "SunkenCrypt4, Crypt2, Crypt3, Crypt4",
            "EN: Comma-separated location names that come back whole: creatures, chest loot rolled anew, doors closed (a key door needs its key again), scrap piles (CryptScrapPiles). SunkenCrypt4 = swamp sunken crypts; Crypt2, Crypt3, Crypt4 = Black Forest burial chambers. Empty = none. RU: Имена локаций через запятую, которые восстанавливаются целиком: мобы, новый лут в сундуках, закрытые двери (дверь с ключом снова требует ключ), кучи лома (CryptScrapPiles). SunkenCrypt4 — затопленные склепы на болотах; Crypt2, Crypt3, Crypt4 — погребальные камеры Чёрного леса. Пусто — ни одной.",
            true, 2);
        _cryptMinDays = config.BindConfig("LocationReset", "CryptMinDays", 15,
            "EN: Fewest game days before a crypt comes back. RU: Через сколько игровых дней самое раннее склеп восстанавливается.",
            true, 3, new AcceptableValueRange<int>(1, 1000));
        _cryptMaxDays = config.BindConfig("LocationReset", "CryptMaxDays", 20,
            "EN: Most game days before a crypt comes back; each crypt picks its own time in between. RU: Через сколько игровых дней самое позднее; каждый склеп выбирает свой срок между ними.",
            true, 4, new AcceptableValueRange<int>(1, 1000));
        _cryptPiles = config.BindConfig("LocationReset", "CryptScrapPiles", true,
            "EN: When true, a muddy scrap pile mined out inside a crypt (anything mined piece by piece there) is not removed but rests and comes back whole when the crypt comes back, with its usual iron scrap. Piles mined out before this version are gone. RU: Если true, куча грязного лома, выработанная внутри склепа (всё, что там добывается по кускам), не исчезает, а ждёт и возвращается целой вместе со склепом, с обычным железным ломом. Кучи, выработанные до этой версии, не вернутся.",
            true, 5);
        _camps = config.BindConfig("LocationReset", "Camps", "GoblinCamp2, GoblinCamp2_1",
            "EN: Comma-separated location names whose creatures come back, nothing else (chests, piles, fuling totems stay as the players left them). GoblinCamp2, GoblinCamp2_1 = fuling villages (fulings, berserkers, shamans, archers). Empty = none. RU: Имена локаций через запятую, где возвращаются только мобы, больше ничего (сундуки, кучи и тотемы фулингов остаются как есть). GoblinCamp2, GoblinCamp2_1 — деревни фулингов (фулинги, берсерки, шаманы, лучники). Пусто — ни одной.",
            true, 6);
        _campMinDays = config.BindConfig("LocationReset", "CampMinDays", 15,
            "EN: Fewest game days before a camp is populated again. RU: Через сколько игровых дней самое раннее лагерь заселяется снова.",
            true, 7, new AcceptableValueRange<int>(1, 1000));
        _campMaxDays = config.BindConfig("LocationReset", "CampMaxDays", 20,
            "EN: Most game days before a camp is populated again; each camp picks its own time in between. RU: Через сколько игровых дней самое позднее; каждый лагерь выбирает свой срок между ними.",
            true, 8, new AcceptableValueRange<int>(1, 1000));
        _playerDistance = config.BindConfig("LocationReset", "PlayerDistance", 200f,
            "EN: A location resets only while no player is within this many meters of its edge (nor in its active zones), so nothing of it is loaded and nobody sees it change. RU: Локация обновляется, только пока ни один игрок не ближе стольких метров к её краю (и не в её активных зонах): тогда она не загружена и никто не видит, как она меняется.",
            true, 9, new AcceptableValueRange<float>(50f, InteriorHeight));
        _campMargin = config.BindConfig("LocationReset", "CampMargin", 10f,
            "EN: Meters added to a location's radius when its creatures are looked for: a fuling camp scatters its huts a little beyond its radius. RU: Сколько метров добавить к радиусу локации при поиске её мобов: хижины лагеря фулингов стоят чуть дальше его радиуса.",
            true, 10, new AcceptableValueRange<float>(0f, 50f));
    }

    /// <summary>
    /// One placed location to watch, with Radius already widened by the camp margin and Crypt
    /// deciding whether chests, doors and piles are handled too.
    /// </summary>
    private struct Target
    {
        internal Vector3 Position;
        internal float Radius;
        internal bool Crypt;
    }

    /// <summary>
    /// Rebuilt at the start of each pass over the list, so config edits and newly placed locations
    /// are picked up once per pass.
    /// </summary>
    private static readonly List<Target> Targets = [];
    /// <summary>
    /// Prefab hash to Kind cache; it is never cleared, since a prefab's components do not change.
    /// </summary>
    private static readonly Dictionary<int, Kind> Kinds = [];
    /// <summary>
    /// The four lists below are refilled by every Collect and describe only the target collected
    /// last.
    /// </summary>
    private static readonly List<ZDO> Spawners = [];
    private static readonly List<ZDO> Chests = [];
    private static readonly List<ZDO> Doors = [];
    private static readonly List<ZDO> Rocks = [];
    /// <summary>
    /// Parsed crypt names for RestsWithCrypt, re-parsed only when the raw config string changes.
    /// </summary>
    private static HashSet<string> _cryptNames = [];

    /// <summary>
    /// Stable hash of the location proxy prefab name, used to pick the proxy ZDO out of the sector
    /// lists.
    /// </summary>
    private static readonly int ProxyHash = "LocationProxy".GetStableHashCode();

    // Bound once: the ZDO manager's copy of every server ZDO, grouped into fixed sectors.
    private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> SectorsRef = Shared.FieldRef<ZDOMan, List<ZDO>[]>("m_objectsBySector");
    private static readonly AccessTools.FieldRef<CreatureSpawner, ZNetView> SpawnerViewRef = Shared.FieldRef<CreatureSpawner, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Container, ZNetView> ChestViewRef = Shared.FieldRef<Container, ZNetView>("m_nview");
    /// <summary>
    /// May be null if the method is not found; ChestPatch checks for that before calling it.
    /// </summary>
    private static readonly Action<Container> AddDefaultItems = Shared.BindMethod<Action<Container>>(AccessTools.Method(typeof(Container), "AddDefaultItems"));

    /// <summary>
    /// Shared by all three patches, so only the first failure from any of them is logged.
    /// </summary>
    private static bool _warned;
    private static string _cryptNamesRaw;
    /// <summary>
    /// Index of the next target to process. Setting it to Targets.Count forces a rebuild on the
    /// next tick.
    /// </summary>
    private static int _cursor;
    /// <summary>
    /// Time.time at which the next batch may run.
    /// </summary>
    private static float _next;

    /// <summary>
    /// Counts as enabled before Bind has run.
    /// </summary>
    private static bool Enabled => _enabled == null || _enabled.Value;

    // Scrap piles rest with their crypt when that crypt resets.
    internal static bool CryptPilesOn => Enabled && (_cryptPiles == null || _cryptPiles.Value);

    // True when the point lies in an interior that belongs to a location listed as a crypt.
    internal static bool RestsWithCrypt(Vector3 point)
    {
        // The interior test runs first, so a surface point never reaches the location lookup.
        if (!CryptPilesOn || !Character.InInterior(point))
            return false;
        var raw = _crypts?.Value ?? "";
        if (raw != _cryptNamesRaw)
        {
            _cryptNamesRaw = raw;
            _cryptNames = Names(_crypts);
        }
        // The match uses the location GameObject's prefab name against the case-insensitive set
        // from Names.
        var location = Location.GetLocation(point, true);
        return location != null && _cryptNames.Contains(Utils.GetPrefabName(location.gameObject));
    }

    private static HashSet<string> Names(ConfigEntry<string> entry)
    {
        // Case-insensitive, split on commas or semicolons, trimmed, with empty pieces dropped; for
        // example " Crypt2;;crypt3 " yields Crypt2 and crypt3.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in (entry?.Value ?? "").Split(',', ';'))
            if (name.Trim().Length > 0)
                set.Add(name.Trim());
        return set;
    }

    private static void WarnOnce(Exception ex)
    {
        if (_warned) return;
        _warned = true;
        Shared.Log.LogWarning("QUAVETO: location reset failed, locations stay as they are. " + ex);
    }

    // Every placed location whose prefab or name is in the configured crypt or camp lists.
    private static void Rebuild()
    {
        // Cleared first, so emptying both lists leaves no targets at all.
        Targets.Clear();
        var crypts = Names(_crypts);
        var camps = Names(_camps);
        if (crypts.Count == 0 && camps.Count == 0)
            return;
        foreach (var instance in ZoneSystem.instance.m_locationInstances.Values)
        {
            var location = instance.m_location;
            if (location == null)
                continue;
            // Either the prefab name or m_name can match. A location in both lists counts as a
            // crypt.
            var crypt = crypts.Contains(location.m_prefabName ?? "") || crypts.Contains(location.m_name ?? "");
            if (!crypt && !camps.Contains(location.m_prefabName ?? "") && !camps.Contains(location.m_name ?? ""))
                continue;
            // For example, an exterior radius of 8 with the default 10 m margin gives max(8, 10) +
            // 10 = 20, and a radius of 32 gives 42. The margin applies to crypts too.
            Targets.Add(new Target
            {
                Position = instance.m_position,
                Radius = Mathf.Max(location.m_exteriorRadius, TickSeconds) + Mathf.Clamp(_campMargin?.Value ?? 10f, 0f, 50f),
                Crypt = crypt
            });
        }
    }

    private static void Process(Target target)
    {
        // Without a proxy there is nowhere to keep the due time, so the location is skipped for
        // this pass.
        var proxy = Collect(target);
        if (proxy == null)
            return;
        var now = ZNet.instance.GetTimeSeconds();
        var dueAt = proxy.GetLong(ZdoDue, 0);
        if (dueAt == 0)
        {
            // The location has been disturbed: set it counting.
            if (Disturbed(target))
            {
                // For a crypt with 15..20 days and a 1800 s day, the due time lands 27000 to 36000
                // s from now. If min is 20 and max is 15, max is raised to 20 and the range
                // collapses to exactly 20 days.
                var minDays = Mathf.Max(1, target.Crypt ? _cryptMinDays?.Value ?? 15 : _campMinDays?.Value ?? 15);
                var maxDays = Mathf.Max(minDays, target.Crypt ? _cryptMaxDays?.Value ?? 20 : _campMaxDays?.Value ?? 20);
                var dayLength = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : Plugin.TotalSeconds;
                proxy.Set(ZdoDue, (long)(now + UnityEngine.Random.Range((float)minDays, maxDays) * (double)dayLength));
            }
            return;
        }
        // A location that is due but has a player near keeps its due time and is retried on later
        // passes.
        if (now < dueAt || AnyoneNear(target))
            return;
        Reset(target);
        // Clearing the due time means a new countdown starts only after another disturbance.
        proxy.Set(ZdoDue, 0L);
    }

    // Walks the ZDO manager's objects in every sector under the location, not the whole object
    // list, and returns the location's proxy (the nearest one on the surface).
    private static ZDO Collect(Target target)
    {
        Spawners.Clear();
        Chests.Clear();
        Doors.Clear();
        Rocks.Clear();
        var sectors = SectorsRef.Invoke(ZDOMan.instance);
        var center = target.Position;
        var zone = ZoneSystem.GetZone(center);
        // The zone range spans a square of side 2 * Radius around the center.
        var min = ZoneSystem.GetZone(center - new Vector3(target.Radius, 0f, target.Radius));
        var max = ZoneSystem.GetZone(center + new Vector3(target.Radius, 0f, target.Radius));
        ZDO proxy = null;
        // The proxy must lie within 3 m horizontally of the instance position; the closest surface
        // proxy wins.
        var nearest = 3f;
        for (var x = min.x; x <= max.x; x++)
        for (var y = min.y; y <= max.y; y++)
        {
            var sector = ZoneSystem.SectorToIndex(x, y).Sector;
            // The unsigned cast rejects negative and too-large indices in a single test.
            if ((uint)sector >= (uint)sectors.Length)
                continue;
            var list = sectors[sector];
            if (list == null)
                continue;
            // Interiors sit InteriorHeight above the location, and their flat distance is not
            // matched to the radius. They are instead accepted only for crypts and only in the
            // zone holding the center.
            var ownZone = x == zone.x && y == zone.y;
            foreach (var obj in list)
            {
                var position = obj.GetPosition();
                var interior = position.y > center.y + InteriorHeight;
                var flat = Utils.DistanceXZ(position, center);
                // Surface objects are kept within Radius; interior ones only when Crypt and
                // ownZone hold. For example, an object 1200 m up in a neighbouring zone is
                // skipped.
                if (interior ? !(target.Crypt && ownZone) : flat > target.Radius)
                    continue;
                var prefab = obj.GetPrefab();
                if (prefab == ProxyHash)
                {
                    // Proxies found in the interior are ignored.
                    if (!interior && flat < nearest)
                    {
                        proxy = obj;
                        nearest = flat;
                    }
                    continue;
                }
                switch (KindOf(prefab))
                {
                    case Kind.Spawner:
                        Spawners.Add(obj);
                        break;
                    case Kind.Chest:
                        // A player's own storage is never refilled.
                        if (obj.GetLong(ZDOVars.s_creator, 0) == 0)
                            Chests.Add(obj);
                        break;
                    case Kind.Rock:
                        // Only inside a crypt's interior.
                        if (interior)
                            Rocks.Add(obj);
                        break;
                    case Kind.Door:
                        // A player's own gate is never closed or locked again.
                        if (obj.GetLong(ZDOVars.s_creator, 0) == 0)
                            Doors.Add(obj);
                        break;
                }
            }
        }
        return proxy;
    }

    private static Kind KindOf(int prefabHash)
    {
        if (Kinds.TryGetValue(prefabHash, out var kind))
            return kind;
        kind = Kind.Other;
        var prefab = ZNetScene.instance.GetPrefab(prefabHash);
        if (prefab != null)
        {
            var container = prefab.GetComponent<Container>();
            // The checks run in order, so a prefab that is both a spawner and a container counts
            // as a Spawner. A container counts as a Chest only when it has default items.
            if (prefab.GetComponent<CreatureSpawner>() != null)
                kind = Kind.Spawner;
            else if (prefab.GetComponent<MineRock5>() != null)
                kind = Kind.Rock;
            else if (container != null && container.m_defaultItems != null && !container.m_defaultItems.IsEmpty())
                kind = Kind.Chest;
            else if (prefab.GetComponent<Door>() != null)
                kind = Kind.Door;
        }
        Kinds[prefabHash] = kind;
        return kind;
    }

    // A spawner has lost its creature when the creature it spawned no longer exists and, if the
    // spawner was reset before, that creature was spawned after the reset.
    private static bool CreatureLost(ZDO spawner)
    {
        // A spawner that never connected a creature, or whose creature's ZDO still exists, has
        // lost nothing.
        if (spawner.GetConnectionType() != ZDOExtraData.ConnectionType.Spawned ||
            ZDOMan.instance.GetZDO(spawner.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned)) != null)
            return false;
        var reset = spawner.GetLong(ZdoSpawnReset, 0);
        // After a reset, SpawnerPatch drops the stale connection, so this only turns true again
        // once a creature spawned after the reset is gone.
        return reset == 0 || spawner.GetLong(ZDOVars.s_aliveTime, 0) > reset;
    }

    private static bool Disturbed(Target target)
    {
        // Any lost spawner disturbs a location of either kind; opened doors and mined piles count
        // only for crypts.
        foreach (var spawner in Spawners)
            if (CreatureLost(spawner))
                return true;
        if (target.Crypt)
        {
            foreach (var door in Doors)
                if (door.GetInt(ZDOVars.s_state, 0) != 0)
                    return true;
            foreach (var rock in Rocks)
                if (rock.GetLong("quaveto_regrowAt", 0L) != 0L)
                    return true;
        }
        return false;
    }

    // Every peer's position, and the local player's on a hosting client.
    private static bool AnyoneNear(Target target)
    {
        // Uses each peer's reference position as its location.
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer != null && Near(target, peer.m_refPos))
                return true;
        var player = Player.m_localPlayer;
        return player != null && Near(target, player.transform.position);
    }

    /// <summary>
    /// For example, with Radius 42 and the default 200 m, a player is near within 242 m, or
    /// anywhere in the location's active area.
    /// </summary>
    private static bool Near(Target target, Vector3 point) =>
        // Include ZNetScene's own active area: the location's objects are loaded there.
        ZNetScene.InActiveArea(target.Position, point) ||
        Utils.DistanceXZ(target.Position, point) < target.Radius + Mathf.Clamp(_playerDistance?.Value ?? 200f, 50f, InteriorHeight);

    // Every spawner that lost its creature is marked with the reset time so it spawns again; in a
    // crypt, chests are flagged for fresh loot, open doors are closed and scrap piles regrow.
    private static void Reset(Target target)
    {
        // Stored in ticks, the same scale that CreatureLost and SpawnerPatch compare with
        // s_aliveTime.
        var ticks = ZNet.instance.GetTime().Ticks;
        var back = 0;
        // Only spawners whose creature is gone get the mark; back counts them for the log line.
        foreach (var spawner in Spawners)
        {
            if (!CreatureLost(spawner))
                continue;
            spawner.Set(ZdoSpawnReset, ticks);
            back++;
        }
        if (target.Crypt)
        {
            // Every non-player chest collected is flagged, whether or not it was emptied.
            foreach (var chest in Chests)
                chest.Set(ZdoRefill, 1);
            // Open doors are forced back to state 0.
            foreach (var door in Doors)
                if (door.GetInt(ZDOVars.s_state, 0) != 0)
                    door.Set(ZDOVars.s_state, 0);
            // Piles are flagged only while CryptPilesOn is true.
            if (CryptPilesOn)
                foreach (var rock in Rocks)
                    rock.Set("quaveto_regrowNow", 1);
        }
        Shared.Log.LogInfo($"QUAVETO: location at {target.Position.x:0},{target.Position.z:0} reset: {back} creatures" +
            (target.Crypt ? $", {Chests.Count} chests, {Doors.Count} doors, {Rocks.Count} scrap piles" : "") + ".");
    }

    // Tick: on the server, every TickSeconds, a batch of locations is checked; the list is
    // rebuilt once it has been walked through.
    [HarmonyPatch(typeof(Game), "Update")]
    private static class GameUpdatePatch
    {
        private static void Postfix()
        {
            // Until the server checks pass, _next is not advanced, so those checks repeat every
            // frame.
            if (!Enabled || Time.time < _next)
                return;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null ||
                ZDOMan.instance == null || ZNetScene.instance == null || SectorsRef == null)
                return;
            _next = Time.time + TickSeconds;
            try
            {
                // A pass that has reached the end rebuilds the list and starts over in the same
                // tick.
                if (_cursor >= Targets.Count)
                {
                    Rebuild();
                    _cursor = 0;
                }
                var done = 0;
                while (done < LocationsPerTick && _cursor < Targets.Count)
                {
                    Process(Targets[_cursor]);
                    done++;
                    _cursor++;
                }
            }
            catch (Exception ex)
            {
                WarnOnce(ex);
                // An error abandons the rest of the pass and forces a rebuild on the next tick.
                // After the first failure, later ones are silent.
                _cursor = Targets.Count;
            }
        }
    }

    // Just before the game ticks its spawners: a spawner whose creature was spawned before the
    // last reset drops its connection, so it spawns a new one. Runs on the owner only.
    [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
    private static class SpawnerPatch
    {
        /// <summary>
        /// With a reset at time T, a creature spawned at T-5 loses its connection and a new one
        /// spawns, while one spawned at T+5 is kept.
        /// </summary>
        private static void Prefix(CreatureSpawner __instance)
        {
            try
            {
                var nview = SpawnerViewRef.Invoke(__instance);
                var spawner = nview != null && nview.IsValid() && nview.IsOwner() ? nview.GetZDO() : null;
                var reset = spawner?.GetLong(ZdoSpawnReset, 0) ?? 0;
                if (reset != 0 && spawner.GetConnectionType() == ZDOExtraData.ConnectionType.Spawned &&
                    spawner.GetLong(ZDOVars.s_aliveTime, 0) < reset)
                    spawner.SetConnection(ZDOExtraData.ConnectionType.None, ZDOID.None);
            }
            catch (Exception ex)
            {
                WarnOnce(ex);
            }
        }
    }

    // A flagged chest is emptied and filled with its default items again by its owner the next
    // time it checks for changes, unless it is in use.
    [HarmonyPatch(typeof(Container), "CheckForChanges")]
    private static class ChestPatch
    {
        private static void Postfix(Container __instance)
        {
            // Containers without default items have nothing to refill.
            if (__instance.m_defaultItems == null || __instance.m_defaultItems.IsEmpty())
                return;
            try
            {
                var nview = ChestViewRef.Invoke(__instance);
                var zdo = nview != null && nview.IsValid() && nview.IsOwner() ? nview.GetZDO() : null;
                // A chest in use keeps its flag and is retried at its next check.
                if (zdo == null || zdo.GetInt(ZdoRefill, 0) == 0 || __instance.IsInUse() || AddDefaultItems == null)
                    return;
                // The flag is cleared first, then the whole inventory is removed, including
                // anything players left in it, before the default items are rolled again.
                zdo.Set(ZdoRefill, 0);
                __instance.GetInventory().RemoveAll();
                AddDefaultItems(__instance);
            }
            catch (Exception ex)
            {
                WarnOnce(ex);
            }
        }
    }
}

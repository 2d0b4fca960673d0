/*
 * Every few seconds, after each Game.Update, this moves fuel and ore from public or group chests
 * this peer owns into nearby smelters, and allowed ammo into nearby turrets. Tick adds up frame
 * time and runs Pass once per interval. Pass gathers the qualifying chests into Owned, and
 * IndexStock maps each item display name to the chests holding it. FillSmelter and FillTurret then
 * draw from those chests through Send, which removes the items locally and issues one
 * Transfer.Fill per chest. Ready and MarkPending share the Pending map so a machine gets no new
 * fill until its ZDO revision changes or ten seconds pass, and RecordPass gathers optional timing
 * stats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    internal static class AutoSupply
    {
        /// <summary>
        /// Reused across passes; Tick restarts it before each Pass and stops it in the finally
        /// block.
        /// </summary>
        static readonly Stopwatch PassWatch = new Stopwatch();
        const float DefaultInterval = 5f;
        const float TimingReportSeconds = 60f;
        /// <summary>
        /// After this many seconds with an unchanged revision, Ready drops a machine's pending
        /// marker and lets it be filled again.
        /// </summary>
        const float PendingSeconds = 10f;

        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _interval;
        static ConfigEntry<float> _range;
        static ConfigEntry<bool> _logTiming;

        /// <summary>
        /// Adds up Time.deltaTime and is set back to zero when a pass runs, so time past the
        /// interval is not carried over.
        /// </summary>
        static float _timer;
        /// <summary>
        /// Report counters, cleared after each timing log line; _moved is raised by Send for every
        /// item taken.
        /// </summary>
        static int _passes;
        static double _totalMs;
        static double _maxMs;
        static int _moved;
        /// <summary>
        /// Counts from the most recent pass only; the smelter and turret counts include only
        /// machines that had room and passed Ready.
        /// </summary>
        static int _lastChests;
        static int _lastSmelters;
        static int _lastTurrets;
        /// <summary>
        /// Negative means no report window is open yet.
        /// </summary>
        static float _nextReport = -1f;
        static readonly List<Transfer.Chest> Owned = new List<Transfer.Chest>();
        /// <summary>
        /// Keys stay between passes and only their lists are cleared, so an emptied key holds an
        /// empty list, which CountNear and Send treat as no stock.
        /// </summary>
        static readonly Dictionary<string, List<Transfer.Chest>> Stock =
            new Dictionary<string, List<Transfer.Chest>>();
        // uids whose fill was already sent, with the zdo revision and time when it was sent.
        static readonly Dictionary<ZDOID, (uint, float)> Pending =
            new Dictionary<ZDOID, (uint, float)>();
        // Stop repeating one failing error every couple of seconds.
        static bool _crashWarned;

        /// <summary>
        /// Until this runs, _enabled is null and Tick returns at once.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "AutoSupply", "Enabled", true,
                "EN: When true, smelters and ballistas are filled from nearby chests. " +
                "Smelters take only their own fuel and their own ore. A ballista takes only its " +
                "allowed ammo, and never mixes two ammo types. Only public chests are used. Each " +
                "player (or the server) fills from the chests it owns, so it works on a dedicated " +
                "server too. RU: Если true, печи и баллисты пополняются из соседних ящиков. " +
                "Печь берёт только своё топливо и свою руду. Баллиста берёт только разрешённые " +
                "снаряды и не смешивает два типа. Берутся только общие ящики. Каждый игрок (или " +
                "сервер) раскладывает из ящиков, которыми владеет, поэтому работает и на выделенном " +
                "сервере.",
                true, 1);
            _interval = ConfigCategories.BindConfig(config, "AutoSupply", "IntervalSeconds",
                DefaultInterval,
                "EN: How often fuel and ore move from chests into smelters, and ammo into " +
                "ballistas. This is the pause between refills, not the furnace cook time. " +
                "RU: Как часто топливо и руда перекладываются из ящиков в печи, а снаряды в баллисты. " +
                "Это пауза между пополнениями, а не время плавки.",
                true, 2,
                new AcceptableValueRange<float>(0.5f, 120f));
            _range = ConfigCategories.BindConfig(config, "AutoSupply", "RangeMeters", 0f,
                "EN: Chest search radius around a smelter or ballista in meters. 0 uses " +
                "CraftFromChests Range. RU: Радиус поиска ящиков вокруг печи или баллисты в метрах. " +
                "0 берёт Range из CraftFromChests.",
                true, 3,
                new AcceptableValueRange<float>(0f, 200f));
            // Off by default: a measuring tool, not something to do every game.
            _logTiming = ConfigCategories.BindConfig(config, "AutoSupply", "LogTiming", false,
                "EN: When true, this game writes to the BepInEx log once a minute how long " +
                "one auto-supply pass takes (average and worst, in milliseconds) and how many " +
                "chests, smelters and ballistas it looked at. For measuring only. " +
                "RU: Если true, игра раз в минуту пишет в лог BepInEx, сколько длится один " +
                "проход автопополнения (среднее и худшее, в миллисекундах) и сколько ящиков, " +
                "печей и баллист он просмотрел. Только для замера.",
                false, 4);
        }

        static void Tick()
        {
            if (_enabled == null || !_enabled.Value || ZNet.instance == null || ZNetScene.instance == null)
                return;

            _timer += Time.deltaTime;
            // Clamped to the same 0.5 to 120 range as the setting; at 5 seconds and 60 fps a pass
            // runs about every 300 frames.
            float seconds = _interval != null
                ? Mathf.Clamp(_interval.Value, 0.5f, 120f)
                : DefaultInterval;
            if (_timer < seconds)
                return;
            _timer = 0f;

            PassWatch.Restart();
            // Only the first exception is logged, because _crashWarned is never cleared; the
            // finally block still records the time of a failing pass.
            try { Pass(); }
            catch (Exception e)
            {
                if (!_crashWarned)
                {
                    _crashWarned = true;
                    Shared.Log.LogError("QUAVETO: auto-supply error, later errors are not logged: " + e);
                }
            }
            finally
            {
                PassWatch.Stop();
                RecordPass(PassWatch.Elapsed.TotalMilliseconds);
            }
        }

        /// <summary>
        /// A positive setting is clamped to 1..200, so 0.5 becomes 1; zero falls back to
        /// ChestCrafting.Range.
        /// </summary>
        static float SupplyRange()
        {
            return _range != null && _range.Value > 0f
                ? Mathf.Clamp(_range.Value, 1f, 200f)
                : ChestCrafting.Range;
        }

        // One pass of the Game.Update pass: decide and send a vanilla request.
        static void Pass()
        {
            Transfer.Prune();
            Owned.Clear();
            foreach (Transfer.Chest chest in Transfer.Chests)
            {
                Container container = chest.Container;
                if (!chest.View.IsOwner() || !container.gameObject.activeInHierarchy
                    || !Transfer.PlayerBuilt(chest) || Transfer.InUse(chest))
                    continue;
                if (container.m_privacy != Container.PrivacySetting.Public
                    && container.m_privacy != Container.PrivacySetting.Group)
                    continue;
                if (container.GetInventory().NrOfItems() <= 0)
                    continue;
                Owned.Add(chest);
            }
            _lastChests = Owned.Count;
            // Cleared before the early return, so a pass with no chests reports zero machines.
            _lastSmelters = 0;
            _lastTurrets = 0;
            if (Owned.Count == 0)
                return;

            IndexStock();
            float range = SupplyRange();
            // Compared with sqrMagnitude to avoid square roots; a 10 m range gives a limit of 100.
            float limit = range * range;
            foreach (Smelter smelter in Transfer.Smelters)
                if (smelter.gameObject.activeInHierarchy)
                    FillSmelter(smelter, limit);
            foreach (Turret turret in Transfer.Turrets)
                if (turret.gameObject.activeInHierarchy && turret.m_maxAmmo > 0)
                    FillTurret(turret, limit);
        }

        // Which of the owned chests hold each item by display name.
        static void IndexStock()
        {
            // Lists are cleared and reused rather than rebuilt.
            foreach (List<Transfer.Chest> value in Stock.Values)
                value.Clear();
            foreach (Transfer.Chest chest in Owned)
            {
                foreach (ItemDrop.ItemData item in chest.Container.GetInventory().GetAllItems())
                {
                    if (item == null || item.m_stack <= 0)
                        continue;
                    string name = item.m_shared.m_name;
                    List<Transfer.Chest> chests;
                    if (!Stock.TryGetValue(name, out chests))
                    {
                        chests = new List<Transfer.Chest>();
                        Stock[name] = chests;
                    }
                    // Each chest is visited once by the outer loop, so checking only the last
                    // entry is enough to list a chest once per item name.
                    if (chests.Count == 0 || chests[chests.Count - 1] != chest)
                        chests.Add(chest);
                }
            }
        }

        // Revision changed means the request was handled; many seconds later a zdo or item was
        // probably lost in transit, so that machine is not frozen for good.
        static bool Ready(ZNetView view)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A missing ZDO or one with no owner is never filled.
            if (zdo == null || zdo.GetOwner() == 0L)
                return false;
            (uint, float) marker;
            if (Pending.TryGetValue(zdo.m_uid, out marker))
            {
                // Still waiting only while the revision is unchanged and under ten seconds have
                // passed. Example: marked at t=100 with revision 7; at t=105, revision 7 means
                // wait; at t=111, revision 7 drops the marker; revision 8 drops it at any time.
                if (zdo.DataRevision == marker.Item1 && Time.time - marker.Item2 < PendingSeconds)
                    return false;
                Pending.Remove(zdo.m_uid);
            }
            return true;
        }

        static void MarkPending(ZNetView view)
        {
            ZDO zdo = view.GetZDO();
            // Stores the revision as it stood when the fill was sent, which Ready compares against
            // later.
            Pending[zdo.m_uid] = (zdo.DataRevision, Time.time);
        }

        static void FillSmelter(Smelter smelter, float limit)
        {
            // The 0.001 keeps a float such as 5.9999 from flooring to 5; with max 10 and fuel 3.5,
            // floor(6.501) gives room for 6.
            int fuelRoom = smelter.m_fuelItem != null && smelter.m_maxFuel > 0
                ? Mathf.FloorToInt(smelter.m_maxFuel - Transfer.Fuel(smelter) + 0.001f) : 0;
            int oreRoom = smelter.m_conversion != null && smelter.m_maxOre > 0
                ? smelter.m_maxOre - Transfer.Queue(smelter) : 0;
            if (fuelRoom <= 0 && oreRoom <= 0)
                return;
            ZNetView target = smelter.GetComponent<ZNetView>();
            // Checked after the room test so full machines neither count in the report nor touch
            // Pending.
            if (!Ready(target))
                return;
            // Counted even when no chest in range holds what it needs.
            _lastSmelters++;

            Vector3 position = smelter.transform.position;
            bool sent = fuelRoom > 0 && Send(target, smelter.m_fuelItem, fuelRoom, position, limit) > 0;
            // Conversions are tried in their listed order and share one ore budget: with room 10
            // and only 6 of the first ore nearby, the next conversion can take up to 4.
            if (oreRoom > 0)
            {
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                {
                    if (oreRoom <= 0)
                        break;
                    if (conversion?.m_from == null)
                        continue;
                    int filled = Send(target, conversion.m_from, oreRoom, position, limit);
                    oreRoom -= filled;
                    sent = sent || filled > 0;
                }
            }
            // One marker per machine, however many requests were sent for fuel and ore.
            if (sent)
                MarkPending(target);
        }

        static void FillTurret(Turret turret, float limit)
        {
            int room = turret.m_maxAmmo - turret.GetAmmo();
            if (room <= 0)
                return;
            ZNetView target = turret.GetComponent<ZNetView>();
            if (!Ready(target))
                return;
            Vector3 position = turret.transform.position;
            // A loaded turret keeps its current ammo type so types are not mixed; an empty one
            // takes the allowed ammo with the most items in range.
            ItemDrop wanted = turret.GetAmmo() > 0
                ? Loaded(turret) : Richest(turret, position, limit);
            // Loaded returns null when the current type is not in the allowed list, and then
            // nothing is sent.
            if (wanted == null || !Transfer.Allows(turret, wanted.gameObject.name))
                return;
            _lastTurrets++;
            if (Send(target, wanted, room, position, limit) > 0)
                MarkPending(target);
        }

        static ItemDrop Loaded(Turret turret)
        {
            // Compared with the ammo prefab's object name, the same name that Allows and Send use.
            string name = turret.GetAmmoType();
            foreach (ItemDrop ammo in AllowedAmmo(turret))
                if (ammo.gameObject.name == name)
                    return ammo;
            return null;
        }

        static ItemDrop Richest(Turret turret, Vector3 position, float limit)
        {
            ItemDrop best = null;
            int bestCount = 0;
            foreach (ItemDrop ammo in AllowedAmmo(turret))
            {
                int count = CountNear(ammo, position, limit);
                // Strictly greater, so the first ammo wins a tie and zero stock everywhere returns
                // null.
                if (count > bestCount)
                {
                    best = ammo;
                    bestCount = count;
                }
            }
            return best;
        }

        static IEnumerable<ItemDrop> AllowedAmmo(Turret turret)
        {
            bool any = false;
            if (turret.m_allowedAmmo != null)
            {
                foreach (Turret.AmmoType allowed in turret.m_allowedAmmo)
                {
                    if (allowed.m_ammo == null)
                        continue;
                    any = true;
                    yield return allowed.m_ammo;
                }
            }
            // The default ammo is offered only when no allowed entry has a prefab.
            if (!any && turret.m_defaultAmmo != null)
                yield return turret.m_defaultAmmo;
        }

        // One item name and one drop prefab, never empty amounts.
        static bool Matches(ItemDrop.ItemData item, string name, string prefab)
        {
            return item != null && item.m_stack > 0
                && item.m_shared.m_name == name
                && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab;
        }

        static int CountNear(ItemDrop wanted, Vector3 position, float limit)
        {
            string name = wanted.m_itemData.m_shared.m_name;
            List<Transfer.Chest> chests;
            if (!Stock.TryGetValue(name, out chests) || chests.Count == 0)
                return 0;
            string prefab = wanted.gameObject.name;
            int counted = 0;
            // Sums only chests within the squared range of the machine.
            foreach (Transfer.Chest chest in chests)
                if ((chest.Transform.position - position).sqrMagnitude <= limit)
                    foreach (ItemDrop.ItemData item in chest.Container.GetInventory().GetAllItems())
                        if (Matches(item, name, prefab))
                            counted += item.m_stack;
            return counted;
        }

        // Takes from several chests, never over room, one request per chest.
        static int Send(ZNetView target, ItemDrop wanted, int room, Vector3 position, float limit)
        {
            string name = wanted.m_itemData.m_shared.m_name;
            List<Transfer.Chest> chests;
            if (room <= 0 || !Stock.TryGetValue(name, out chests) || chests.Count == 0)
                return 0;
            string prefab = wanted.gameObject.name;
            int sent = 0;
            // Chests are drawn from in Stock order, which follows the order they were added to
            // Owned.
            foreach (Transfer.Chest chest in chests)
            {
                if (room - sent <= 0)
                    break;
                if ((chest.Transform.position - position).sqrMagnitude > limit)
                    continue;
                Inventory inventory = chest.Container.GetInventory();
                int moved = 0;
                bool cheated = false;
                List<ItemDrop.ItemData> all = inventory.GetAllItems();
                // Walks backwards, so if RemoveItem drops an emptied stack from the list
                // GetAllItems returned, the indices still to be visited remain valid.
                for (int i = all.Count - 1; i >= 0 && sent + moved < room; i--)
                {
                    ItemDrop.ItemData item = all[i];
                    if (!Matches(item, name, prefab))
                        continue;
                    // Example: room 10 with 4 already sent from an earlier chest and a stack of 20
                    // gives take 6.
                    int take = Mathf.Min(item.m_stack, room - sent - moved);
                    // The request is flagged cheated if any stack taken from this chest was.
                    cheated |= item.m_cheated;
                    inventory.RemoveItem(item, take);
                    moved += take;
                }
                if (moved <= 0)
                    continue;
                // Items are already out of the chest before this request goes out; the chest's uid
                // goes with it, and one request per chest keeps each source separate.
                Transfer.Fill(target, prefab, moved, cheated, chest.View.GetZDO().m_uid);
                sent += moved;
                _moved += moved;
            }
            return sent;
        }

        static void RecordPass(double ms)
        {
            // With logging off, the window is closed, so turning it on later starts a fresh sixty
            // seconds.
            if (_logTiming == null || !_logTiming.Value)
            {
                _nextReport = -1f;
                return;
            }
            _passes += 1;
            _totalMs += ms;
            _maxMs = Math.Max(_maxMs, ms);
            float now = Time.realtimeSinceStartup;
            // The first logged pass opens the window and is counted in it.
            if (_nextReport < 0f)
            {
                _nextReport = now + TimingReportSeconds;
                return;
            }
            if (now < _nextReport)
                return;
            // Math.Max keeps the average from dividing by zero.
            Shared.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "QUAVETO auto-supply timing: {0} passes in {1:0} s, avg {2:0.00} ms, " +
                "worst {3:0.00} ms; last pass: {4} own chests, {5} smelters and " +
                "{6} ballistas needed supplies; moved {7} items.",
                _passes, TimingReportSeconds, _totalMs / Math.Max(1, _passes), _maxMs,
                _lastChests, _lastSmelters, _lastTurrets, _moved));
            _passes = 0;
            _totalMs = 0;
            _maxMs = 0;
            _moved = 0;
            _nextReport = now + TimingReportSeconds;
        }

        /// <summary>
        /// Harmony runs the postfix after every Game.Update, so Tick is called once per frame and
        /// decides for itself when to run a pass.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Update")]
        private static class TickPatch
        {
            private static void Postfix()
            {
                Tick();
            }
        }
    }
}

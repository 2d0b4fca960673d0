/*
 * Builds a set of stable-hash prefab ids from the zone system's vegetation list, leaving out kept
 * names, ore sources and mine rocks. The set is rebuilt whenever the ZoneSystem instance changes
 * or KeepPrefabs is edited. Each ZNetView that wakes on a non-dedicated peer with one of those ids
 * is queued with a three-second delay. A ZNetScene.Update postfix drains the queue at most twice a
 * second. When no heightmap is found under an object, it is re-queued up to MaxTries times. When
 * Roads.IsRoadNear reports a road within the margin and the point is outside a location, the
 * object is destroyed after ownership is claimed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Keeps hoe-made roads clear of the world's own growth: bushes, trees, stones and wild pickables that load
    // on a road or beside it are removed. Vegetation that drops or gives ore, minable rocks and the prefabs
    // named in KeepPrefabs stay.
    internal static class RoadClear
    {
        /// <summary>
        /// With a missing heightmap, an object is checked once and then retried up to 5 times, 3 s
        /// apart. That gives roughly 18 s, plus up to 0.5 s tick delay, before it is dropped.
        /// </summary>
        private const float DelaySeconds = 3f;
        private const int MaxTries = 5;
        private const string DefaultKeep = "MineRock_Tin, MineRock_Obsidian, MineRock_Meteorite";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _margin;
        private static ConfigEntry<string> _keep;
        /// <summary>
        /// Stable hashes of prefab names, the same form ZDO.GetPrefab returns.
        /// </summary>
        private static readonly HashSet<int> Growth = new HashSet<int>();
        private static readonly List<Pending> Queue = new List<Pending>();
        /// <summary>
        /// The ZoneSystem that Growth was built for. Setting it to null forces a rebuild.
        /// </summary>
        private static ZoneSystem _builtFor;
        /// <summary>
        /// Time.time before which the tick skips work, throttling runs to every 0.5 s.
        /// </summary>
        private static float _nextRun;

        private struct Pending
        {
            internal ZNetView View;
            internal float At;
            internal int Tries;
        }

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "Roads", "KeepClear", true,
                "EN: When true, nothing of the world's own growth stands on a hoe-made road (dirt or paving) or within KeepClearMargin of it: bushes, trees, stones and wild pickables there are removed (no drop) when they load, however they came back. Ore deposits and minable rocks (copper, silver, tin, boulders), locations and what players build or plant stay. RU: Если true, на дороге мотыги (грязь или мощение) и в KeepClearMargin от неё ничего природного не стоит: кусты, деревья, камни и дикие собираемые растения там убираются (без добычи) при загрузке, как бы они ни вернулись. Залежи руды и добываемые скалы (медь, серебро, олово, валуны), локации и то, что строят и сажают игроки, остаются.",
                order: 5);
            _margin = ConfigCategories.BindConfig(config, "Roads", "KeepClearMargin", 1.5f,
                "EN: Meters beside a road that are kept clear as well (the road's edge). 0 = only on the road. RU: Сколько метров рядом с дорогой тоже держится чистым (обочина). 0 — только на самой дороге.",
                order: 6, range: new AcceptableValueRange<float>(0f, 6f));
            _keep = ConfigCategories.BindConfig(config, "Roads", "KeepPrefabs", DefaultKeep,
                "EN: World objects that roads never remove (neither KeepClear nor the road tool), comma separated prefab names; growth that drops or gives ore is kept anyway. RU: Объекты мира, которые дороги никогда не убирают (ни KeepClear, ни дорожная мотыга), имена префабов через запятую; растительность, из которой падает или собирается руда, остаётся и так.",
                order: 7);
            _keep.SettingChanged += (_, __) => _builtFor = null;
        }

        /// <summary>
        /// Defaults to true before Bind, unlike the raid switch.
        /// </summary>
        private static bool Enabled => _enabled == null || _enabled.Value;

        internal static bool IsGrowth(int prefab)
        {
            Build();
            return Growth.Contains(prefab);
        }

        // The vegetation prefabs the world spawns, less the ones that are kept.

        private static void Build()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || zones == _builtFor) return;
            _builtFor = zones;
            Growth.Clear();
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in (_keep?.Value ?? DefaultKeep).Split(','))
                if (name.Trim().Length > 0)
                    keep.Add(name.Trim());
            foreach (ZoneSystem.ZoneVegetation veg in zones.m_vegetation)
            {
                GameObject prefab = veg?.m_prefab;
                // Prefabs without a ZNetView have no ZDO to match or destroy, so they are skipped
                // along with mine rocks, kept names and ore sources.
                if (prefab == null || prefab.GetComponent<ZNetView>() == null ||
                    prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null ||
                    keep.Contains(prefab.name) || GivesOre(prefab))
                    continue;
                Growth.Add(prefab.name.GetStableHashCode());
            }
        }

        /// <summary>
        /// Ore counts when it comes from picking or from any entry of the drop-when-destroyed
        /// table.
        /// </summary>
        private static bool GivesOre(GameObject prefab)
        {
            Pickable pick = prefab.GetComponent<Pickable>();
            if (pick != null && IsOre(pick.m_itemPrefab))
                return true;
            DropOnDestroyed drops = prefab.GetComponent<DropOnDestroyed>();
            if (drops?.m_dropWhenDestroyed?.m_drops == null)
                return false;
            foreach (DropTable.DropData drop in drops.m_dropWhenDestroyed.m_drops)
                if (IsOre(drop.m_item))
                    return true;
            return false;
        }

        /// <summary>
        /// Matched by item name: a name ending in "Ore", containing "Scrap", exactly "Obsidian" or
        /// starting with "Flametal".
        /// </summary>
        private static bool IsOre(GameObject item)
        {
            if (item == null)
                return false;
            string name = item.name;
            return name.EndsWith("Ore", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf("Scrap", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name == "Obsidian" ||
                name.StartsWith("Flametal", StringComparison.OrdinalIgnoreCase);
        }

        // Whatever grows on a road, or in reach of one, goes a few seconds after it appears.

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(ZNetView __instance)
            {
                // Dedicated servers skip this. Only peers that load the scene, such as clients or
                // a host, queue objects.
                if (!Enabled || ZNet.instance == null || ZNet.instance.IsDedicated())
                    return;
                ZDO zdo = __instance != null ? __instance.GetZDO() : null;
                if (zdo == null)
                    return;
                Build();
                // The delay lets the object settle in its position before the road test.
                if (Growth.Contains(zdo.GetPrefab()))
                    Queue.Add(new Pending { View = __instance, At = Time.time + DelaySeconds });
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Update")]
        private static class TickPatch
        {
            private static void Postfix()
            {
                if (Queue.Count == 0 || Time.time < _nextRun)
                    return;
                _nextRun = Time.time + 0.5f;
                try
                {
                    Run();
                }
                catch (Exception e)
                {
                    // The whole queue is dropped so that a failing entry does not throw on every
                    // tick. Objects dropped this way are not checked again unless they wake anew.
                    Queue.Clear();
                    Shared.Log.LogWarning("QUAVETO: keeping roads clear failed: " + e.Message);
                }
            }
        }

        private static void Run()
        {
            // Disabling the feature discards everything still waiting.
            if (!Enabled || ZNet.instance == null || ZNet.instance.IsDedicated() || ZNetScene.instance == null)
            {
                Queue.Clear();
                return;
            }
            float margin = Mathf.Clamp(_margin?.Value ?? 1.5f, 0f, 6f);
            // Walks backward so RemoveAt does not shift unvisited entries. Re-queued items land
            // past the current index and are not revisited in the same run.
            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                Pending pending = Queue[i];
                if (Time.time < pending.At)
                    continue; // A waiting object is not visited for as long as it waits.
                Queue.RemoveAt(i);
                ZNetView view = pending.View;
                if (view == null || !view.IsValid())
                    continue;
                Vector3 point = view.transform.position;
                // A missing heightmap means the terrain here is not loaded yet, so the road test
                // would be meaningless.
                if (Heightmap.FindHeightmap(point) == null)
                {
                    if (pending.Tries < MaxTries)
                    {
                        pending.Tries++;
                        pending.At = Time.time + DelaySeconds;
                        Queue.Add(pending);
                    }
                    continue;
                }
                // Objects inside locations are left alone even when they stand on a road.
                if (Roads.IsRoadNear(point, margin, false) && !Location.IsInsideLocation(point))
                {
                    // Ownership is claimed when another peer holds it, and the object is then
                    // destroyed through ZNetScene, with no drops.
                    if (!view.IsOwner()) view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                }
            }
        }
    }
}

/*
 * Removes world-generated vegetation that loads on or beside a hoe-made road. The Growth set holds
 * the stable name hashes of the zone system's vegetation prefabs, leaving out minable rocks,
 * ore-givers and names on the keep list. When a ZNetView wakes on a client or host whose ZDO
 * prefab is in that set, it is queued for three seconds later. A ZNetScene.Update postfix runs the
 * queue at most twice a second. Run retries objects whose heightmap is not loaded, then destroys
 * those near a road and outside any location.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Keeps hoe-made roads (and their surroundings) clear of the world's own growth: once the game
    // has spawned a matching world object, it is removed. No drop is ever given, and ore deposits
    // and locations are never judged.
    internal static class RoadClear
    {
        /// <summary>
        /// Each judgement waits at least this long after Awake; the tick granularity adds up to
        /// half a second.
        /// </summary>
        private const float DelaySeconds = 3f;
        /// <summary>
        /// Retries for an object whose heightmap is not yet loaded. After the first check and five
        /// retries it is dropped unjudged.
        /// </summary>
        private const int MaxTries = 5;
        private const string DefaultKeep = "MineRock_Tin, MineRock_Obsidian, MineRock_Meteorite";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _margin;
        private static ConfigEntry<string> _keep;

        // Rebuilt when the zone system changes or the keep list does.
        private static ZoneSystem _builtFor;
        /// <summary>
        /// Prefab hashes of removable growth, compared with ZDO.GetPrefab.
        /// </summary>
        private static readonly HashSet<int> Growth = new HashSet<int>();
        private static readonly List<Pending> Queue = new List<Pending>();
        /// <summary>
        /// Time.time before which TickPatch skips running the queue.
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
                order: 6, acceptableValues: new AcceptableValueRange<float>(0f, 6f));
            _keep = ConfigCategories.BindConfig(config, "Roads", "KeepPrefabs", DefaultKeep,
                "EN: World objects that roads never remove (neither KeepClear nor the road tool), comma separated prefab names; growth that drops or gives ore is kept anyway. RU: Объекты мира, которые дороги никогда не убирают (ни KeepClear, ни дорожная мотыга), имена префабов через запятую; растительность, из которой падает или собирается руда, остаётся и так.",
                order: 7);
            _keep.SettingChanged += delegate { _builtFor = null; };
        }

        /// <summary>
        /// Unlike Raids, this counts as on before Bind has run.
        /// </summary>
        private static bool Enabled { get { return _enabled == null || _enabled.Value; } }

        internal static bool IsGrowth(int prefab)
        {
            Build();
            return Growth.Contains(prefab);
        }

        // World vegetation that is not ore, not a minable rock and not on the keep list.
        private static void Build()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // One build per ZoneSystem instance; a keep-list change clears _builtFor to force a
            // rebuild.
            if (zones == null || zones == _builtFor)
            {
                return;
            }
            _builtFor = zones;
            Growth.Clear();

            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in (_keep?.Value ?? DefaultKeep).Split(','))
            {
                if (name.Trim().Length > 0)
                {
                    keep.Add(name.Trim());
                }
            }

            foreach (ZoneSystem.ZoneVegetation veg in zones.m_vegetation)
            {
                GameObject prefab = veg?.m_prefab;
                // A prefab without a ZNetView is skipped, since objects are matched and destroyed
                // through their ZNetView.
                if (prefab == null || prefab.GetComponent<ZNetView>() == null)
                {
                    continue;
                }
                if (prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null ||
                    keep.Contains(prefab.name) || GivesOre(prefab))
                {
                    continue;
                }
                // The stable hash of the name is what AwakePatch compares with the ZDO's prefab.
                Growth.Add(prefab.name.GetStableHashCode());
            }
        }

        // Ore deposits and scrap piles: a pickable or drop table handing out ore, scrap, obsidian
        // or flametal.
        private static bool GivesOre(GameObject prefab)
        {
            Pickable p = prefab.GetComponent<Pickable>();
            // Either a pickable item or any drop-table entry counting as ore is enough to keep the
            // prefab.
            if (p != null && IsOre(p.m_itemPrefab))
            {
                return true;
            }
            DropOnDestroyed d = prefab.GetComponent<DropOnDestroyed>();
            if (d?.m_dropWhenDestroyed?.m_drops == null)
            {
                return false;
            }
            foreach (DropTable.DropData drop in d.m_dropWhenDestroyed.m_drops)
            {
                if (IsOre(drop.m_item))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsOre(GameObject item)
        {
            if (item == null)
            {
                return false;
            }
            string name = item.name;
            // A name like CopperOre matches by its ending and IronScrap by containing Scrap.
            // "Obsidian" must match exactly, case included.
            return name.EndsWith("Ore", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf("Scrap", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name == "Obsidian" || name.StartsWith("Flametal", StringComparison.OrdinalIgnoreCase);
        }

        // Judges queued growth once its delay is over: without a loaded heightmap it waits again (a
        // few times), otherwise it is removed when on or beside a road and outside any location.
        private static void Run()
        {
            // With the feature off, on a dedicated server or without a scene, every pending entry
            // is dropped.
            if (!Enabled || ZNet.instance == null || ZNet.instance.IsDedicated() || ZNetScene.instance == null)
            {
                Queue.Clear();
                return;
            }
            float margin = Mathf.Clamp(_margin?.Value ?? 1.5f, 0f, 6f);
            // Walks backwards, so RemoveAt and re-added entries at the end never disturb entries
            // still to visit in this pass.
            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                Pending p = Queue[i];
                if (Time.time < p.At)
                {
                    continue;
                }
                Queue.RemoveAt(i);
                ZNetView view = p.View;
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                Vector3 position = view.transform.position;
                // Pending is a struct, so the changed copy is what gets queued again.
                if (Heightmap.FindHeightmap(position) == null)
                {
                    if (p.Tries < MaxTries)
                    {
                        p.Tries++;
                        p.At = Time.time + DelaySeconds;
                        Queue.Add(p);
                    }
                    continue;
                }
                // A location check radius of 0 tests only the object's own position.
                if (!Roads.IsRoadNear(position, margin, false) || Location.IsInsideLocation(position, 0f))
                {
                    continue;
                }
                if (!view.IsOwner())
                {
                    // Ownership is claimed first so that this client may destroy the networked
                    // object.
                    view.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(view.gameObject);
            }
        }

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(ZNetView __instance)
            {
                if (!Enabled || ZNet.instance == null || ZNet.instance.IsDedicated())
                {
                    return;
                }
                // Views without a ZDO cannot be matched by prefab and are ignored.
                ZDO zdo = __instance != null ? __instance.GetZDO() : null;
                if (zdo == null)
                {
                    return;
                }
                // After the first call for a zone system, Build returns at once.
                RoadClear.Build();
                if (!RoadClear.Growth.Contains(zdo.GetPrefab()))
                {
                    return;
                }
                RoadClear.Queue.Add(new RoadClear.Pending
                {
                    View = __instance,
                    At = Time.time + RoadClear.DelaySeconds,
                });
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Update")]
        private static class TickPatch
        {
            private static void Postfix()
            {
                // Checks at most every 0.5 s and only while entries wait.
                if (Queue.Count == 0 || Time.time < _nextRun)
                {
                    return;
                }
                _nextRun = Time.time + 0.5f;
                // Any exception clears the whole queue. Entries waiting then are never judged, and
                // only a warning is logged.
                try { Run(); }
                catch (Exception e) { Queue.Clear(); Shared.Log.LogWarning("QUAVETO: keeping roads clear failed: " + e.Message); }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace QUAVETO
{
    // ===============================================================
    //  BONFIRE - a big campfire that keeps burning in rain and storm
    //  and stops hostile creatures of the world spawning around it.
    //  The flame follows the Fireplace's own m_wet flag: CheckWet()
    //  sets it while it rains, so clearing m_wet after the original
    //  CheckWet() keeps the fire going.
    //  The no-spawn ring hooks SpawnSystem's IsSpawnPointGood(): a
    //  burning bonfire within the radius rejects the point for the
    //  natural spawner list; the event list is left alone.
    // ===============================================================
    internal static class Bonfire
    {
        private const string Section = "Fires";
        private const string Prefab = "bonfire";

        private static ConfigEntry<bool>  _rainproof;
        private static ConfigEntry<float> _radius;
        // Valheim keeps two spawner lists (natural, and events = raids and
        // the like); only the natural one is allowed to keep its distance.
        private static bool _eventList;

        internal static void Bind(ConfigFile config)
        {
            _rainproof = ConfigCategories.BindConfig(config, Section, "BonfireRainproof", true,
                "EN: When true, the big campfire (bonfire) keeps " +
                    "burning in rain and storm. RU: Если true, большой костёр горит в дождь и шторм.",
                true, 3, null, null, null);
            _radius = ConfigCategories.BindConfig(config, Section, "BonfireNoSpawnRadius", 50f,
                "EN: Meters around a burning big campfire where no hostile " +
                    "creature of the world appears; raids, chieftains and Hel's Bonecaller still " +
                    "come. 0 = off. RU: Сколько метров вокруг горящего большого костра не " +
                    "появляются враждебные существа мира; рейды, вожаки и Костезов Хель всё равно " +
                    "приходят. 0 — выключено.",
                true, 4, new AcceptableValueRange<float>(0f, 200f), null, null);
        }

        private static bool IsBonfire(Fireplace fire) =>
            fire != null && Utils.GetPrefabName(fire.gameObject) == Prefab;

        // Players, animals and player-spawned beings are exempt.
        private static bool Hostile(SpawnSystem.SpawnData spawn)
        {
            // A spawn prefab without a Character is never treated as hostile, so the ring never
            // blocks it.
            Character prefab = spawn?.m_prefab != null ? spawn.m_prefab.GetComponent<Character>() : null;
            return prefab != null && prefab.m_faction != Character.Faction.AnimalsVeg &&
                   prefab.m_faction != Character.Faction.Players &&
                   prefab.m_faction != Character.Faction.PlayerSpawned;
        }

        private static readonly AccessTools.FieldRef<Fireplace, bool> WetRef =
            Shared.FieldRef<Fireplace, bool>("m_wet");

        // live bonfires
        private static readonly List<Fireplace> Fires = new List<Fireplace>();

        // ---------------------------------------------------------------
        //  Track bonfires
        // ---------------------------------------------------------------

        [HarmonyPatch(typeof(Fireplace), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(Fireplace __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only networked, valid instances named "bonfire" are tracked, and each only once,
                // so a duplicate entry is never checked twice per spawn point.
                if (view == null || !view.IsValid() || !IsBonfire(__instance) ||
                    Fires.Contains(__instance))
                    return;
                // A destroyed Unity object compares equal to null, so the list is pruned each time
                // a bonfire is added. Without this, entries for bonfires that left the world would
                // only be removed by the spawn check.
                Fires.RemoveAll(fire => fire == null);
                Fires.Add(__instance);
            }
        }

        // ---------------------------------------------------------------
        //  Rain never douses it
        // ---------------------------------------------------------------

        [HarmonyPatch(typeof(Fireplace), "CheckWet")]
        private static class WetPatch
        {
            private static void Postfix(Fireplace __instance)
            {
                // Each null check makes the patch do nothing rather than throw. m_wet is cleared
                // only after the original CheckWet has set it.
                if (WetRef != null && _rainproof != null && _rainproof.Value &&
                    WetRef.Invoke(__instance) && IsBonfire(__instance))
                    WetRef.Invoke(__instance) = false;
            }
        }

        // ---------------------------------------------------------------
        //  No creatures of the world inside the ring
        // ---------------------------------------------------------------

        // UpdateSpawnList runs once for the natural spawner list and once for
        // the event list; the flag above tells IsSpawnPointGood which one
        // this is.
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
        private static class ListPatch
        {
            private static void Prefix(bool eventSpawners, out bool __state)
            {
                // The previous flag is saved and put back rather than cleared, so a nested call
                // cannot leave the outer call with the wrong list.
                __state = _eventList;
                _eventList = eventSpawners;
            }

            /// <summary>
            /// A finalizer runs even when UpdateSpawnList throws, so a stale true cannot stop the
            /// ring from working for later natural spawns.
            /// </summary>
            private static void Finalizer(bool __state) => _eventList = __state;
        }

        [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
        private static class SpawnPatch
        {
            private static void Postfix(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint,
                                        ref bool __result)
            {
                // Only points the game already accepted are narrowed. The cheap checks come before
                // the loop, and a radius of 0 turns the ring off.
                if (!__result || Fires.Count == 0 || _eventList || _radius == null ||
                    _radius.Value <= 0f || !Hostile(spawn))
                    return;
                // Squared distances avoid a square root per fire. For example, 50 m becomes 2500.
                float radiusSquared = _radius.Value * _radius.Value;
                // The loop runs backwards so RemoveAt does not skip the entry that slides into
                // slot i.
                for (int i = Fires.Count - 1; i >= 0; i--)
                {
                    Fireplace fire = Fires[i];
                    if (fire == null)
                    {
                        Fires.RemoveAt(i);                          // left the world
                        continue;
                    }
                    // An unlit bonfire does not block spawns. IsBurning is only asked of fires
                    // already within the radius.
                    if ((fire.transform.position - spawnPoint).sqrMagnitude <= radiusSquared &&
                        fire.IsBurning())
                    {
                        __result = false;
                        return;
                    }
                }
            }
        }
    }
}

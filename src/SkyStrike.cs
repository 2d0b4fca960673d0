/*
 * Delays projectile drops and launches them from the local player's FixedUpdate. Drop queues a
 * prefab, a target point, and the hit and items the projectile should carry. Once the deadline
 * passes, the projectile spawns Height above the target and is sent straight down at Speed. The
 * queue is static, is served only by the local player, and is emptied if that player is dead.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    internal static class SkyStrike
    {
        private sealed class Pending
        {
            /// <summary>
            /// Absolute deadline in Time.time, not a countdown.
            /// </summary>
            internal float At;
            internal GameObject Prefab;
            internal Vector3 Target;
            internal HitData Hit;
            internal ItemDrop.ItemData Item;
            internal ItemDrop.ItemData Ammo;
            internal float Aoe;
            internal float Height;
            internal float Speed;
        }

        private static readonly List<Pending> Queue = new List<Pending>();

        internal static void Drop(GameObject prefab, Vector3 target, float delay, HitData hit,
            ItemDrop.ItemData item, ItemDrop.ItemData ammo, float aoe, float height, float speed)
        {
            // A null prefab is ignored; a zero delay spawns on the next local FixedUpdate.
            if (prefab == null)
            {
                return;
            }
            Queue.Add(new Pending
            {
                At = Time.time + delay,
                Prefab = prefab,
                Target = target,
                Hit = hit,
                Item = item,
                Ammo = ammo,
                Aoe = aoe,
                Height = height,
                Speed = speed
            });
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's update serves the queue; other players' FixedUpdate
                // calls return here.
                if (Queue.Count == 0 || __instance != Player.m_localPlayer)
                {
                    return;
                }
                if (__instance.IsDead())
                {
                    // Death discards every queued strike instead of holding them.
                    Queue.Clear();
                    return;
                }
                for (int i = Queue.Count - 1; i >= 0; i--)
                {
                    if (Queue[i].At > Time.time)
                    {
                        continue;
                    }
                    Pending ready = Queue[i];
                    // The loop walks backwards so RemoveAt keeps the remaining indices valid. Each
                    // entry is removed before spawning, so a failing spawn is not retried.
                    Queue.RemoveAt(i);
                    try
                    {
                        Spawn(__instance, ready);
                    }
                    catch (Exception error)
                    {
                        Shared.Log.LogWarning("QUAVETO: sky strike failed: " + error.Message);
                    }
                }
            }
        }

        private static void Spawn(Player player, Pending p)
        {
            Vector3 start = p.Target + Vector3.up * p.Height;
            Projectile projectile = UnityEngine.Object.Instantiate(p.Prefab, start,
                Quaternion.LookRotation(Vector3.down, Vector3.forward)).GetComponent<Projectile>();
            if (projectile == null)
            {
                return;
            }
            // The projectile hits neither its owner nor friendly targets, its area damage skips
            // WearNTear objects, and it leaves no item or extra object on impact.
            projectile.m_hitOwner = false;
            projectile.m_hitFriendly = false;
            projectile.m_noDamageFriendly = true;
            projectile.m_aoeSkipWearNTear = true;
            projectile.m_respawnItemOnHit = false;
            projectile.m_spawnOnHit = null;
            projectile.m_doOwnerRaytest = false;
            // At least 6 seconds of life lets it finish the fall: 30 m at speed 10 takes 3 s.
            projectile.m_ttl = Mathf.Max(projectile.m_ttl, 6f);
            // A positive Aoe overrides the prefab's radius; zero or less keeps the prefab's own.
            if (p.Aoe > 0f)
            {
                projectile.m_aoe = p.Aoe;
            }
            projectile.Setup(player, Vector3.down * p.Speed, -1f, p.Hit, p.Item, p.Ammo);
        }
    }
}

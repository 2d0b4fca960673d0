/*
 * Implements a cast that opens a rift 2.5 m behind the caster and releases bombers from it over
 * time. Activate records each rift as a Rift entry in the static Open list and plays the portal
 * and flash effects once. A Player.FixedUpdate postfix then drains those entries on the local
 * player, calling RaiseBombers.Instance.Raise with each rift's own power share and sense range
 * until its count runs out. Several rifts may be open at once, each on its own schedule. Reset
 * empties the list, and the tick also empties it when the caster is dead or RaiseBombers is
 * missing.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>A rift opens behind the caster and lets bombers out of it, one at a time at the stated interval. The portal is the game's wooden portal FX, planted once
    /// at the opening for as long as the rift stays open.</summary>
    internal sealed class RiftOfHelheim : Ability
    {
        /// <summary>
        /// Drops every pending rift, so no further bombers come from rifts opened before.
        /// </summary>
        internal static void Reset()
        {
            Open.Clear();
        }
        private ConfigEntry<int> _bombers;
        private ConfigEntry<float> _interval;
        private ConfigEntry<float> _share;
        private ConfigEntry<float> _sense;

        internal RiftOfHelheim() : base("RiftOfHelheim", "ability_rift_of_helheim")
        {
        }

        protected override float DefaultCost => 100f;
        protected override float DefaultEitrCost => 100f;
        protected override float DefaultHealthCost => 20f;
        protected override float DefaultCooldown => 60f;
        protected override float DefaultDamagePerRank => 10f;
        protected override string English => "Rift of Helheim";
        protected override string Russian => "Разлом Хельхейма";

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            // Total bombers per rift, 1–50; Activate clamps the value again.
            _bombers = ConfigCategories.BindConfig(config, section, "RiftBombers", 10,
                "EN: Bombers the rift lets out in all. RU: Сколько всего подрывников выпускает разлом.",
                true, order++, new AcceptableValueRange<int>(1, 50), null, null);
            // With the defaults, the first bomber comes at once and the tenth at 18 s, since 9
            // intervals of 2 s follow the first.
            _interval = ConfigCategories.BindConfig(config, section, "RiftInterval", 2f,
                "EN: Seconds between two bombers; the rift stays open RiftBombers x this. RU: Через сколько секунд выходит следующий подрывник; разлом открыт RiftBombers x столько.",
                true, order++, new AcceptableValueRange<float>(0.2f, 10f), null, null);
            _share = ConfigCategories.BindConfig(config, section, "RiftBomberPower", 50f,
                "EN: Power of the rift's bombers in percent of a Raise Undead bomber's (their health, blows and blast). RU: Сила подрывников разлома в процентах от подрывника «Поднять нежить» (здоровье, удары и взрыв).",
                true, order++, new AcceptableValueRange<float>(1f, 500f), null, null);
            _sense = ConfigCategories.BindConfig(config, section, "RiftSense", 40f,
                "EN: How far the rift's bombers see enemies, in meters. RU: На каком расстоянии подрывники разлома видят врагов, в метрах.",
                true, order++, new AcceptableValueRange<float>(2f, 100f), null, null);
        }

        /// <summary>The rift opens 2.5 meters behind the caster; its first bomber comes out at once.</summary>
        internal override bool Activate(Player player)
        {
            // Returns false before any effect or entry is made if either the bomber prefab or
            // RaiseBombers is missing.
            if (Bomber.PrefabObject() == null || RaiseBombers.Instance == null)
            {
                return false;
            }
            Transform pose = player.transform;
            // Behind the caster means the position minus 2.5 × forward.
            Vector3 centre = pose.position - pose.forward * 2.5f;
            int total = Mathf.Clamp(_bombers?.Value ?? 10, 1, 50);
            float interval = Mathf.Clamp(_interval?.Value ?? 2f, 0.2f, 10f);
            // NextAt is set to now, so the next tick releases the first bomber. Share is percent /
            // 100 × Power, floored at 0.01: for example, 50% with Power 1.2 gives 0.6.
            Open.Add(new Rift { At = centre, Left = total, NextAt = Time.time, Share = Mathf.Max(0.01f, (_share?.Value ?? 50f) / 100f) * Power, Interval = interval, Sense = Mathf.Clamp(_sense?.Value ?? 40f, 2f, 100f) });
            // The portal lasts total × interval + 1 s, which is 10 × 2 + 1 = 21 s with the
            // defaults and outlasts the last bomber at 18 s.
            WorldFx.Copy("portal_wood", centre, pose.eulerAngles.y, 1f, total * interval + 1f);
            WorldFx.FlashAll(centre, new Color(0.45f, 1f, 0.55f), 12f, 5f, 1.5f);
            return true;
        }

        /// <summary>A rift that has opened and from which bombers are still coming.</summary>
        private sealed class Rift
        {
            internal Vector3 At;
            /// <summary>
            /// Bombers still to come; the entry is removed once this reaches 0.
            /// </summary>
            internal int Left;
            /// <summary>
            /// Time.time of the next bomber. It is advanced by Interval rather than reset to now,
            /// so the schedule does not drift when ticks land late.
            /// </summary>
            internal float NextAt;
            internal float Share;
            internal float Interval;
            internal float Sense;
        }

        private static readonly List<Rift> Open = new List<Rift>();

        /// <summary>Feeds the open rifts: a bomber every interval, up to its total, while the caster lives.</summary>
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's tick drives the rifts, so each rift advances once per
                // physics step.
                if (RiftOfHelheim.Open.Count == 0 || __instance != Player.m_localPlayer)
                {
                    return;
                }
                // A dead caster or a missing RaiseBombers closes every rift at once, including
                // their remaining bombers.
                if (__instance.IsDead() || RaiseBombers.Instance == null)
                {
                    RiftOfHelheim.Open.Clear();
                    return;
                }
                // Walks backwards so that RemoveAt does not shift entries not yet visited.
                for (int i = RiftOfHelheim.Open.Count - 1; i >= 0; i--)
                {
                    RiftOfHelheim.Rift rift = RiftOfHelheim.Open[i];
                    if (Time.time < rift.NextAt)
                    {
                        continue;
                    }
                    // At most one bomber per rift per tick; if ticks fall behind, NextAt stays in
                    // the past and the backlog comes out one per step.
                    rift.NextAt += rift.Interval;
                    rift.Left--;
                    // A random offset of up to 0.8 m on each horizontal axis keeps the bombers
                    // from stacking on one spot.
                    Vector3 spot = rift.At + new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), 0f, UnityEngine.Random.Range(-0.8f, 0.8f));
                    RaiseBombers.Instance.Raise(__instance, spot, rift.Share, rift.Sense);
                    if (rift.Left <= 0)
                    {
                        RiftOfHelheim.Open.RemoveAt(i);
                    }
                }
            }
        }
    }

}

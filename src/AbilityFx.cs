/*
 * Plays effect prefabs by name at a point so that other clients see them too. Play sends each name
 * through Get, which builds and caches a one-entry EffectList per name. IsNetworked then splits
 * the names: those whose prefab carries a ZNetView are created directly, and the rest are packed
 * into one routed RPC to everybody. Each receiving client's OnFx unpacks the names and draws them
 * through PlayHere if its player is within 200 m. Play draws the effects locally instead only when
 * there is no ZRoutedRpc instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // Effect prefabs for the priest abilities, played where an ability went off even when
    // the caster is another player. EffectList.Create does nothing remote (effect prefabs
    // carry no ZNetView and are not registered on clients), so networked effects play
    // themselves and the rest go over an RPC. All optional: a missing prefab is skipped,
    // and an ability works without any of them.
    internal static class AbilityFx
    {
        /// <summary>
        /// Both the registration and every send use this name, so it must be the same on all
        /// clients.
        /// </summary>
        private const string Rpc = "QUAVETO_Fx";
        /// <summary>
        /// Missing prefabs are cached as null, so a bad name logs its warning once and is not
        /// looked up again.
        /// </summary>
        private static readonly Dictionary<string, EffectList> Lists = new Dictionary<string, EffectList>();
        /// <summary>
        /// Keyed by prefab name, like Lists, so the ZNetView check runs once per name.
        /// </summary>
        private static readonly Dictionary<string, bool> Networked = new Dictionary<string, bool>();

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            /// <summary>
            /// Registers in a Game.Start postfix; the null-conditional skips registration when no
            /// routed RPC instance exists yet.
            /// </summary>
            private static void Postfix() => ZRoutedRpc.instance?.Register<ZPackage>(Rpc, OnFx);
        }

        // Plays the prefab at the caster and on every client in earshot.
        internal static void Play(Vector3 position, Quaternion rotation, params string[] prefabs)
        {
            if (prefabs == null || prefabs.Length == 0)
            {
                return;
            }
            // Created only on the first name that needs the RPC, so a call whose names are all
            // networked or missing allocates nothing and sends nothing.
            List<string> unnetworked = null;
            foreach (string name in prefabs)
            {
                EffectList list = Get(name);
                if (list == null)
                {
                    continue;
                }
                if (IsNetworked(name, list))
                {
                    list.Create(position, rotation, null, 1f, -1, ZDOID.None);
                }
                else
                {
                    (unnetworked ?? (unnetworked = new List<string>())).Add(name);
                }
            }
            if (unnetworked == null)
            {
                return;
            }
            // With no routed RPC available, the remaining names are drawn only on this client.
            if (ZRoutedRpc.instance == null)
            {
                PlayHere(position, rotation, unnetworked);
                return;
            }
            // Wire order is position, rotation, name count, then the names, and OnFx reads them
            // back in exactly that order.
            ZPackage package = new ZPackage();
            package.Write(position);
            package.Write(rotation);
            package.Write(unnetworked.Count);
            foreach (string name in unnetworked)
            {
                package.Write(name);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, package);
        }

        // A whole effect list (the shield's on_add etc), played by its prefab names.
        internal static void PlayList(EffectList list, Vector3 position, Quaternion rotation)
        {
            if (list?.m_effectPrefabs == null)
            {
                return;
            }
            // Only names can cross the network, so each enabled prefab is reduced to its name. Get
            // later rebuilds it as a plain entry, and settings such as variant or attachment in
            // the source list do not carry over.
            List<string> names = new List<string>();
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data != null && data.m_enabled && data.m_prefab != null)
                {
                    names.Add(data.m_prefab.name);
                }
            }
            Play(position, rotation, names.ToArray());
        }

        internal static void PlayHere(Vector3 position, Quaternion rotation, IEnumerable<string> prefabs)
        {
            foreach (string name in prefabs)
            {
                Get(name)?.Create(position, rotation, null, 1f, -1, ZDOID.None);
            }
        }

        // An effect prefab is only a network-wide effect when it has its own ZNetView;
        // the answer is cached per name.
        private static bool IsNetworked(string name, EffectList list)
        {
            // Only the first entry is inspected; lists made by Get hold exactly one.
            if (!Networked.TryGetValue(name, out bool known))
            {
                GameObject first = list.m_effectPrefabs != null && list.m_effectPrefabs.Length > 0
                    ? list.m_effectPrefabs[0].m_prefab : null;
                known = first != null && first.GetComponent<ZNetView>() != null;
                Networked[name] = known;
            }
            return known;
        }

        private static void OnFx(long sender, ZPackage package)
        {
            try
            {
                // A client without a local player, such as a dedicated server, draws nothing.
                Player me = Player.m_localPlayer;
                if (me == null)
                {
                    return;
                }
                Vector3 position = package.ReadVector3();
                Quaternion rotation = package.ReadQuaternion();
                // Caps the names read at 16, so a package claiming 40 reads 16 and ignores the
                // rest; a negative count reads none.
                int count = Mathf.Clamp(package.ReadInt(), 0, 16);
                List<string> names = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    names.Add(package.ReadString());
                }
                // The distance is measured from this client's player, so an effect 250 m away is
                // received but not drawn.
                if (Vector3.Distance(me.transform.position, position) < 200f)
                {
                    PlayHere(position, rotation, names);
                }
            }
            catch (Exception ex)
            {
                // A malformed package only logs a warning here; it never escapes the RPC handler.
                Shared.Log.LogWarning("QUAVETO: an effect from another player could not be drawn: " + ex.Message);
            }
        }

        internal static EffectList Get(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (Lists.TryGetValue(name, out EffectList cached))
            {
                return cached;
            }
            GameObject prefab = PrefabManager.Instance?.GetPrefab(name);
            if (prefab == null)
            {
                // The warning is followed by caching null below, so it appears once per missing
                // name.
                Shared.Log.LogWarning("QUAVETO: effect " + name + " not found.");
            }
            EffectList list = prefab != null
                ? new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1, m_childTransform = "" } } }
                : null;
            Lists[name] = list;
            return list;
        }
    }
}

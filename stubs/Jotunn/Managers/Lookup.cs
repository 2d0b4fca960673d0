// Part of the Jotunn stand-in (no Jotunn type): finds the items, stations and ingredients that configs name.
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Managers
{
    internal static class Lookup
    {
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        internal static ItemDrop Item(string name, string owner)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var item = PrefabManager.Instance.GetPrefab(name)?.GetComponent<ItemDrop>();
            if (item == null) Log.LogWarning(owner + ": no item " + name + ".");
            return item;
        }

        internal static CraftingStation Station(string name, string owner)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var station = PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
            if (station == null) Log.LogWarning(owner + ": no crafting station " + name + ".");
            return station;
        }

        // Ingredients whose item is missing are left out.
        internal static Piece.Requirement[] Requirements(RequirementConfig[] configs, string owner)
        {
            var result = new List<Piece.Requirement>();
            if (configs == null) return result.ToArray();
            foreach (var config in configs)
            {
                var item = config == null ? null : Item(config.Item, owner);
                if (item == null) continue;
                result.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = config.Amount,
                    m_amountPerLevel = config.AmountPerLevel,
                    m_recover = config.Recover
                });
            }
            return result.ToArray();
        }

        // A prefab joins the game's ZNetScene, under its name, unless one of that name is there.
        internal static void AddToScene(GameObject prefab)
        {
            var scene = ZNetScene.instance;
            if (scene == null || prefab == null) return;
            var hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out var known) && known != null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }
    }
}

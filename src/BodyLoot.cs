/*
 * Carries a leveled monster's level from its death to the remains it leaves, and from there to the
 * loot those remains drop. While Character.OnDeath, Destructible.Destroy or Ragdoll.DestroyNow
 * runs, _spawnLevel holds the level. Any minable object that wakes during that call and is owned
 * here gets the level written into its ZDO. While a rock is hit or a DropOnDestroyed fires,
 * _dropLevel holds the level read back from that ZDO, and the DropTable.GetDropList postfix adds
 * extra copies of each drop using the star tiers' multiplier. Each prefix saves the old value and
 * its finalizer restores it, so nested calls unwind even when the patched method throws.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// Monster drops: the level of a leveled creature is marked on its remains when they appear in the world,
/// and while their drop list is built the star tiers' loot multiplier is applied.
/// </summary>
internal static class BodyLoot
{
    /// <summary>
    /// ZDO key under which remains store the level; LevelOf reads it back with 0 as the default.
    /// </summary>
    private const string ZdoLootLevel = "quaveto_lootLevel";
    /// <summary>
    /// Level stamped on objects that wake during a death or destruction; 1 or less means nothing is
    /// stamped.
    /// </summary>
    private static int _spawnLevel;
    /// <summary>
    /// Level whose multiplier applies to the drop lists being built right now; 1 or less leaves
    /// drops unchanged.
    /// </summary>
    private static int _dropLevel;

    [UsedImplicitly]
    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class CharacterOnDeathPatch
    {
        [UsedImplicitly]
        private static void Prefix(Character __instance, out int __state)
        {
            // Keep the outer value for the finalizer. Players, bosses and level-1 creatures leave
            // _spawnLevel untouched, so the level of an enclosing call stays in force.
            __state = _spawnLevel;
            if (Active && __instance != null && !__instance.IsPlayer() && !Plugin.IsBoss(__instance)
                && __instance.GetLevel() > 1)
            {
                _spawnLevel = __instance.GetLevel();
            }
        }

        [UsedImplicitly]
        private static void Finalizer(int __state)
        {
            // Finalizers run even when OnDeath throws, so a failed death cannot leave its level
            // stamping later spawns.
            _spawnLevel = __state;
        }
    }

    [UsedImplicitly]
    [HarmonyPatch(typeof(Destructible), "Destroy")]
    private static class DestructibleDestroyPatch
    {
        [UsedImplicitly]
        private static void Prefix(Destructible __instance, out int __state)
        {
            __state = _spawnLevel;
            // Remains that already carry a level pass it on to whatever wakes while they are
            // destroyed, so the level follows each stage of remains.
            int level = Active ? LevelOf(__instance) : 0;
            if (level > 1)
            {
                _spawnLevel = level;
            }
        }

        [UsedImplicitly]
        private static void Finalizer(int __state)
        {
            _spawnLevel = __state;
        }
    }

    [UsedImplicitly]
    [HarmonyPatch(typeof(Ragdoll), "DestroyNow")]
    private static class RagdollDestroyNowPatch
    {
        [UsedImplicitly]
        private static void Prefix(Ragdoll __instance, out int __state)
        {
            __state = _spawnLevel;
            // Same as for Destructible: a ragdoll's stored level is handed on to what wakes while
            // it is destroyed.
            int level = Active ? LevelOf(__instance) : 0;
            if (level > 1)
            {
                _spawnLevel = level;
            }
        }

        [UsedImplicitly]
        private static void Finalizer(int __state)
        {
            _spawnLevel = __state;
        }
    }

    [UsedImplicitly]
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    private static class ZNetViewAwakePatch
    {
        [UsedImplicitly]
        private static void Postfix(ZNetView __instance)
        {
            // Only the owner writes, and only onto objects IsMinable accepts; other objects
            // created during the same call get no key.
            if (_spawnLevel <= 1 || __instance == null || !__instance.IsValid() || !__instance.IsOwner()
                || !IsMinable(__instance.gameObject))
            {
                return;
            }
            __instance.GetZDO().Set(ZdoLootLevel, _spawnLevel);
        }
    }

    [UsedImplicitly]
    [HarmonyPatch(typeof(MineRock5), "DamageArea")]
    private static class MineRock5DamagePatch
    {
        [UsedImplicitly]
        private static void Prefix(MineRock5 __instance, out int __state)
        {
            // Enter saves the old _dropLevel into __state and sets the rock's stored level for any
            // drop lists built during the hit.
            Enter(__instance, out __state);
        }

        [UsedImplicitly]
        private static void Finalizer(int __state)
        {
            _dropLevel = __state;
        }
    }

    [UsedImplicitly]
    [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
    private static class MineRockHitPatch
    {
        [UsedImplicitly]
        private static void Prefix(MineRock __instance, out int __state)
        {
            Enter(__instance, out __state);
        }

        [UsedImplicitly]
        private static void Finalizer(int __state)
        {
            _dropLevel = __state;
        }
    }

    [UsedImplicitly]
    [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
    private static class DropOnDestroyedPatch
    {
        [UsedImplicitly]
        private static void Prefix(DropOnDestroyed __instance, out int __state)
        {
            Enter(__instance, out __state);
        }

        [UsedImplicitly]
        private static void Finalizer(int __state)
        {
            _dropLevel = __state;
        }
    }

    /// <summary>
    /// For callers outside Harmony: sets _dropLevel from the given remains and returns the previous
    /// value, which must be passed to LeaveMining afterwards so nesting unwinds.
    /// </summary>
    internal static int EnterMining(Component remains)
    {
        int previous = _dropLevel;
        Enter(remains, out _);
        return previous;
    }

    internal static void LeaveMining(int previous)
    {
        _dropLevel = previous;
    }

    [UsedImplicitly]
    [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { })]
    private static class DropTableGetDropListPatch
    {
        private const int MaxPerItem = 100;

        [UsedImplicitly]
        private static void Postfix(List<GameObject>? __result)
        {
            // Nothing to do for unleveled remains or an empty list.
            if (_dropLevel <= 1 || __result == null || __result.Count == 0)
            {
                return;
            }
            float multiplier = StarTiers.LootMultiplier(_dropLevel);
            // Multipliers of 1 or less return here, so drops are only ever added, never removed.
            if (multiplier <= 1f)
            {
                return;
            }
            // Duplicates are grouped per prefab so the multiplier scales each item's count, not
            // each entry alone; null entries are skipped.
            Dictionary<GameObject, int> count = new();
            foreach (GameObject drop in __result)
            {
                if (drop != null)
                {
                    count.TryGetValue(drop, out int has);
                    count[drop] = has + 1;
                }
            }
            foreach (KeyValuePair<GameObject, int> drop in count)
            {
                // Trophies are never multiplied.
                if (drop.Key.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Example: 3 of one prefab at multiplier 1.5 gives 4.5; if RandomRound yields 5,
                // the loop adds 2 copies. Totals are capped at 100, and a total at or below the
                // existing count adds nothing.
                int total = Math.Min(MaxPerItem, StarTiers.RandomRound(drop.Value * multiplier));
                for (int copy = drop.Value; copy < total; copy++)
                {
                    // Copies go to the end of __result; the loop walks count, not __result, so
                    // adding while iterating is fine.
                    __result.Add(drop.Key);
                }
            }
        }
    }

    private static int LevelOf(Component component)
    {
        // Returns 0 when the component, its ZNetView or its ZDO is missing, when the view is
        // invalid, or when no level was stored.
        ZNetView netView = component != null ? component.GetComponent<ZNetView>() : null;
        ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
        if (zdo == null)
        {
            return 0;
        }
        return zdo.GetInt(ZdoLootLevel, 0);
    }

    private static bool IsMinable(GameObject go)
    {
        return go.GetComponent<Ragdoll>() != null || go.GetComponent<MineRock5>() != null
            || go.GetComponent<MineRock>() != null || go.GetComponent<Destructible>() != null
            || go.GetComponent<DropOnDestroyed>() != null;
    }

    /// <summary>
    /// Both the star feature and fixed-drop scaling must be on; otherwise Enter sets 0 and the
    /// death prefixes stamp nothing.
    /// </summary>
    private static bool Active => Plugin.StarsEnabled() && StarTiers.ScaleFixedDrops;

    private static void Enter(Component remains, out int previous)
    {
        previous = _dropLevel;
        _dropLevel = Active ? LevelOf(remains) : 0;
    }
}

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

// Star creatures' remains (ragdolls, destructibles, mine rocks, drop-on-destroy objects) remember
// the creature's level; while their drops are rolled, every non-trophy DropTable drop is
// multiplied by the star loot multiplier (capped per prefab).
internal static class BodyLoot
{
    private const string ZdoLootLevel = "quaveto_lootLevel";

    private static int _spawnLevel; // the dead creature's star or level while its remains are spawned
    private static int _dropLevel;  // the destroyed body's star or level while its drops are rolled

    private static bool Active => Plugin.StarsEnabled() && StarTiers.ScaleFixedDrops;

    private static int LevelOf(Component component)
    {
        var zNetView = component != null ? component.GetComponent<ZNetView>() : null;
        var zdo = zNetView != null && zNetView.IsValid() ? zNetView.GetZDO() : null;
        return zdo?.GetInt(ZdoLootLevel, 0) ?? 0;
    }

    private static bool IsMinable(GameObject go) =>
        go.GetComponent<Ragdoll>() != null || go.GetComponent<MineRock5>() != null || go.GetComponent<MineRock>() != null ||
        go.GetComponent<Destructible>() != null || go.GetComponent<DropOnDestroyed>() != null;

    /// <summary>
    /// The level is read per remains and the previous one kept so nested drop rolls restore it
    /// afterwards.
    /// </summary>
    private static void Enter(Component remains, out int previous)
    {
        previous = _dropLevel;
        // With stars or fixed-drop scaling off the level is 0, which leaves GetDropList untouched.
        _dropLevel = Active ? LevelOf(remains) : 0;
    }

    // Rolls following drops with the remains' level; returns the previous level for LeaveMining.
    internal static int EnterMining(Component remains)
    {
        Enter(remains, out var previous);
        return previous;
    }

    internal static void LeaveMining(int previous) => _dropLevel = previous;

    // While a star creature dies, the objects it leaves behind take its level (ZNetView.Awake postfix).
    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class CharacterOnDeathPatch
    {
        /// <summary>
        /// The previous level is saved and restored in the finalizer, so a nested death or destroy
        /// inside OnDeath cannot leave a stale level; a finalizer runs even if the original throws.
        /// </summary>
        private static void Prefix(Character __instance, out int __state)
        {
            __state = _spawnLevel;
            // Only level 2 and above mark remains; a level-1 creature leaves vanilla loot.
            if (Active && __instance != null && !__instance.IsPlayer() && !Plugin.IsBoss(__instance) &&
                __instance.GetLevel() > 1)
                _spawnLevel = __instance.GetLevel();
        }

        private static void Finalizer(int __state) => _spawnLevel = __state;
    }

    // A destroyed body passes its level on to what it leaves behind.
    [HarmonyPatch(typeof(Destructible), "Destroy")]
    private static class DestructibleDestroyPatch
    {
        private static void Prefix(Destructible __instance, out int __state)
        {
            __state = _spawnLevel;
            var level = Active ? LevelOf(__instance) : 0;
            if (level > 1)
                _spawnLevel = level;
        }

        private static void Finalizer(int __state) => _spawnLevel = __state;
    }

    [HarmonyPatch(typeof(Ragdoll), "DestroyNow")]
    private static class RagdollDestroyNowPatch
    {
        private static void Prefix(Ragdoll __instance, out int __state)
        {
            __state = _spawnLevel;
            var level = Active ? LevelOf(__instance) : 0;
            if (level > 1)
                _spawnLevel = level;
        }

        private static void Finalizer(int __state) => _spawnLevel = __state;
    }

    // Remains spawned during one of the hooks above remember the level on their ZDO.
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    private static class ZNetViewAwakePatch
    {
        private static void Postfix(ZNetView __instance)
        {
            // Only the owner writes the level, and only on remains types listed in IsMinable, so
            // unrelated objects spawned during a death are not tagged.
            if (_spawnLevel <= 1 || __instance == null || !__instance.IsValid() || !__instance.IsOwner() ||
                !IsMinable(__instance.gameObject))
                return;
            __instance.GetZDO().Set(ZdoLootLevel, _spawnLevel);
        }
    }

    // Mine rocks have no body: the level rides the rock instead.
    [HarmonyPatch(typeof(MineRock5), "DamageArea")]
    private static class MineRock5DamagePatch
    {
        private static void Prefix(MineRock5 __instance, out int __state) => Enter(__instance, out __state);
        private static void Finalizer(int __state) => _dropLevel = __state;
    }

    [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
    private static class MineRockHitPatch
    {
        private static void Prefix(MineRock __instance, out int __state) => Enter(__instance, out __state);
        private static void Finalizer(int __state) => _dropLevel = __state;
    }

    [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
    private static class DropOnDestroyedPatch
    {
        private static void Prefix(DropOnDestroyed __instance, out int __state) => Enter(__instance, out __state);
        private static void Finalizer(int __state) => _dropLevel = __state;
    }

    // Each non-trophy prefab of the drop list is counted again: its count times the loot
    // multiplier, randomly rounded and capped per prefab.
    [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { })]
    private static class DropTableGetDropListPatch
    {
        private const int MaxPerItem = 100; // per prefab, so an enormous drop value stops here

        private static void Postfix(List<GameObject> __result)
        {
            // Levels of 1 or below, or an empty roll, give vanilla drops.
            if (_dropLevel <= 1 || __result == null || __result.Count == 0)
                return;
            var factor = StarTiers.LootMultiplier(_dropLevel);
            if (factor <= 1f)
                return;
            // Duplicates are counted by reference, so each prefab's count is scaled once.
            var counts = new Dictionary<GameObject, int>(); // same reference = same prefab
            foreach (var go in __result)
                if (go != null)
                {
                    counts.TryGetValue(go, out var seen);
                    counts[go] = seen + 1;
                }
            foreach (var entry in counts)
                if (!entry.Key.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))
                    for (var i = Math.Min(MaxPerItem, StarTiers.RandomRound(entry.Value * factor)); i > entry.Value; i--)
                        __result.Add(entry.Key);
        }
    }
}

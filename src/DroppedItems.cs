using HarmonyLib;
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Dropped items still vanish after the time below where vanilla keeps them for good. Items placed as
    /// decoration (pieces), items in tar and player tombstones are kept, like vanilla for those.
    /// </summary>
    internal static class DroppedItems
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _minutes;

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "DroppedItems", "CleanupEnabled", true,
                "EN: When true, dropped items vanish after the time below, also inside a base and with players nearby. "
                    + "Items placed as decorations, items in tar and player tombstones stay. False keeps vanilla: an hour, "
                    + "but never inside a base or near a player. "
                    + "RU: Если true, брошенные предметы исчезают через время ниже, в том числе на базе и рядом с игроком. "
                    + "Предметы, поставленные как декор, предметы в смоле и могилы игроков остаются. False — ваниль: "
                    + "через час, но никогда на базе и рядом с игроком.",
                true, 1, null, null, null);
            _minutes = ConfigCategories.BindConfig(config, "DroppedItems", "CleanupMinutes", 60,
                "EN: Minutes after being dropped before an item vanishes. Counted in world time, so time with nobody "
                    + "nearby counts too. "
                    + "RU: Через сколько минут после того, как предмет бросили, он исчезает. Считается по времени мира, "
                    + "так что время, когда рядом никого нет, тоже идёт в счёт.",
                true, 2, new AcceptableValueRange<int>(1, 1440), null, null);
        }

        /// <summary>
        /// GetTimeSinceSpawned is private. If the method is not found the delegate is null, and the
        /// cleanup leaves vanilla in charge.
        /// </summary>
        private static readonly Func<ItemDrop, double> TimeSinceSpawned =
            AccessTools.MethodDelegate<Func<ItemDrop, double>>(
                AccessTools.Method(typeof(ItemDrop), "GetTimeSinceSpawned"));

        [HarmonyPatch(typeof(ItemDrop), "TimedDestruction")]
        private static class TimedDestructionPatch
        {
            /// <summary>
            /// Vanilla TimedDestruction, except at the time below and even where a base or a nearby player would
            /// have stopped it.
            /// </summary>
            private static bool Prefix(ItemDrop __instance, ZNetView ___m_nview)
            {
                // With cleanup off or the delegate missing, vanilla runs unchanged.
                if (_enabled == null || !_enabled.Value || TimeSinceSpawned == null)
                    return true;
                // Returning false here also skips vanilla's base and player checks, so the item
                // simply waits. The time is in seconds: the default of 60 minutes is 3600 s.
                if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()
                    || TimeSinceSpawned(__instance) < _minutes.Value * 60.0
                    || __instance.IsPiece() || __instance.InTar())
                    return false;
                // The item is destroyed through its ZNetView, so the network object goes away for
                // everyone, not just locally.
                ___m_nview.Destroy();
                return false;
            }
        }
    }
}

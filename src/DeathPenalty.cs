using HarmonyLib;
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// "Hard" death penalty with the hotbar spared. Hard makes the game drop everything except the equipped
    /// gear (armor, cape, belt, amulets, weapons, selected ammo) into the tombstone and destroy the rest of the
    /// bag. With the option on, the hotbar (top row, slots 1-8) is kept as well and goes into the tombstone with
    /// the gear; only the rest of the bag is lost. Hardcore and the gentler penalties are not changed.
    /// </summary>
    internal static class DeathPenalty
    {
        private const int HotbarSlots = 8;
        private static ConfigEntry<bool> _hardKeepsHotbar; // false keeps vanilla Hard

        internal static void Bind(ConfigFile config)
        {
            _hardKeepsHotbar = ConfigCategories.BindConfig(config, "DeathPenalty", "HardKeepsHotbar", true,
                "EN: With the world's \"Hard\" death penalty the game puts only the equipped gear (armor, cape, belt, "
                    + "amulets, weapons, selected ammo) into the tombstone and destroys the rest of the bag. When true, "
                    + "the hotbar (top row, slots 1-8) is spared as well and goes into the tombstone with the gear; only "
                    + "the rest of the bag is lost. Hardcore and the gentler penalties are not changed. False keeps vanilla "
                    + "\"Hard\". The server value wins. "
                    + "RU: При «Плате за смерть» мира «Сложно» игра кладёт в надгробие только надетое (броню, плащ, пояс, "
                    + "амулеты, оружие, выбранные стрелы и болты), а остальное из сумки уничтожает. Если true, хотбар "
                    + "(верхний ряд, ячейки 1-8) тоже уцелеет и ляжет в надгробие вместе со снаряжением; пропадает только "
                    + "остальная сумка. «Хардкор» и мягкие режимы не меняются. False — ванильное «Сложно». Решает сервер.",
                true, 1, null, null, null);
        }

        /// <summary>The Hard penalty only: Hardcore and all the gentler modes are left alone.</summary>
        private static bool HardPenalty()
        {
            var zone = ZoneSystem.instance;
            // Hard is DeathDeleteUnequipped set on its own. Any of the other keys marks a
            // different mode, and those modes keep the vanilla behavior.
            return zone != null && zone.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped)
                && !zone.GetGlobalKey(GlobalKeys.DeathDeleteItems)
                && !zone.GetGlobalKey(GlobalKeys.DeathKeepEquip)
                && !zone.GetGlobalKey(GlobalKeys.DeathSkillsReset);
        }

        /// <summary>
        /// Row 0 with x from 0 to 7 is the top row, slots 1-8.
        /// </summary>
        private static bool OnHotbar(ItemDrop.ItemData item) =>
            item.m_gridPos.y == 0 && item.m_gridPos.x >= 0 && item.m_gridPos.x < HotbarSlots;

        /// <summary>
        /// Changed is private and is reached through a delegate. If the method is not found the
        /// delegate is null, and the patch below falls back to vanilla.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> Changed =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) }));

        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static class CreateTombStonePatch
        {
            private static void Prefix(Player __instance)
            {
                // The inventory is captured only while the option is on and the mode is Hard. Any
                // other RemoveUnequipped call, on another inventory or outside a death, runs as
                // vanilla.
                _dying = _hardKeepsHotbar != null && _hardKeepsHotbar.Value && HardPenalty()
                    ? __instance.GetInventory() : null;
            }

            private static Exception Finalizer(Exception __exception)
            {
                // This runs even when CreateTombStone throws, so a stale _dying can never spare
                // the hotbar outside a death.
                _dying = null;
                return __exception;
            }
        }

        private static Inventory _dying;

        /// <summary>
        /// Vanilla Hard, except the hotbar stays in the bag before the game takes it. Quest items follow vanilla:
        /// the filter skips them, so they always stay.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "RemoveUnequipped")]
        private static class RemoveUnequippedPatch
        {
            private static bool Prefix(Inventory __instance, List<ItemDrop.ItemData> ___m_inventory)
            {
                // No list, no event: take the vanilla path, it handles both itself.
                if (_dying == null || __instance != _dying || ___m_inventory == null || Changed == null)
                    return true;
                // This removes what the filter selects: items that are not quest items, not
                // equipped and not on the hotbar. Null entries and items without shared data are
                // kept.
                ___m_inventory.RemoveAll(item => item?.m_shared != null
                    && !item.m_shared.m_questItem && !item.m_equipped && !OnHotbar(item));
                // The change event is raised so listeners on this inventory see the removal.
                Changed(__instance, false, false);
                // Returning false skips vanilla, which would otherwise remove the hotbar items as
                // well.
                return false;
            }
        }
    }
}

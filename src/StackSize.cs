/*
 * Rewrites each item prefab's shared max stack size in ObjectDB from a multiplier, an exclude list
 * and exact overrides, and lets loaded stacks exceed the current limit. Apply parses both lists,
 * walks every item, and computes each limit from a remembered base value through Target. It runs
 * again whenever any of the four settings changes. BaseStack and WrittenStack hold, per prefab
 * name, the base value and the value last written, so repeated Apply calls start from the base
 * instead of compounding. KeepLoadedStackPatch edits Inventory.AddItem so a loaded stack is capped
 * at 65535 rather than at the item's limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Item stack sizes. The multiplier raises every item that already stacks (anything
    // above 1) by a factor, overrides pin an exact size. Items with durability (weapons,
    // armor, tools) and excluded items are left alone.
    //
    // Stacks loaded into an inventory keep their size up to 65535 instead of being cut
    // down to the item's current limit.
    internal static class StackSize
    {
        /// <summary>
        /// Largest stack any path here produces: multiplied limits, overrides and loaded stacks are
        /// all capped at it.
        /// </summary>
        private const int MaxStack = 65535;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        private static ConfigEntry<string> _exclude;
        private static ConfigEntry<string> _overrides;

        /// <summary>
        /// Rebuilt by each Apply from the settings, with names compared case-insensitively.
        /// </summary>
        private static HashSet<string> _excludeSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, int> _overrideMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per prefab name, the limit taken as the item's own before this code changed it.
        /// </summary>
        private static readonly Dictionary<string, int> BaseStack =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per prefab name, the limit Apply wrote last; a current value that differs means
        /// something else changed it.
        /// </summary>
        private static readonly Dictionary<string, int> WrittenStack =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal static void Bind(ConfigFile config)
        {
            // Off when some other mod takes over stack sizes: two owners would write the
            // same fields, and whichever of the mods applies later would win.
            _enabled = ConfigCategories.BindConfig(config, "Stacks", "Enabled", true,
                "EN: When true, changes item stack limits by the settings below. Turn off if "
                + "another mod sets stack sizes. Items that do not stack in vanilla (weapons, "
                + "armor, tools) are never multiplied. "
                + "RU: Если true, меняет размер стаков предметов по настройкам ниже. Выключите, "
                + "если размер стаков задаёт другой мод. "
                + "Предметы, которые в ванили не стакаются (оружие, броня, инструменты), "
                + "никогда не умножаются.",
                order: 1);
            _multiplier = ConfigCategories.BindConfig(config, "Stacks", "Multiplier", 1f,
                "EN: Multiplies the stack limit of every item that already stacks. 3 turns wood "
                + "50 into 150. 1 keeps vanilla limits. "
                + "RU: Множит размер стака каждого предмета, который уже стакается. "
                + "3 превращает древесину 50 в 150. 1 оставляет ванильные значения.",
                true, 2, new AcceptableValueRange<float>(1f, 100f));
            _exclude = ConfigCategories.BindConfig(config, "Stacks", "Exclude", "",
                "EN: Comma-separated item prefab names that keep their own stack limit, "
                + "for example: Wood, Coins. "
                + "RU: Имена префабов через запятую, у которых размер стака не меняется, "
                + "например: Wood, Coins.",
                order: 3);
            _overrides = ConfigCategories.BindConfig(config, "Stacks", "Overrides", "",
                "EN: Exact stack limits that win over Multiplier, as Prefab:Amount separated by "
                + "commas, for example: Wood:200, Stone:300. Items with durability are skipped. "
                + "Maximum 65535. "
                + "RU: Точные размеры стаков, важнее Multiplier, в виде Префаб:Число через "
                + "запятую, например: Wood:200, Stone:300. Предметы с прочностью пропускаются. "
                + "Максимум 65535.",
                order: 4);

            // Any change re-runs Apply; turning Enabled off runs it too, which writes every base
            // limit back.
            _exclude.SettingChanged += (_, __) => Apply();
            _overrides.SettingChanged += (_, __) => Apply();
            _enabled.SettingChanged += (_, __) => Apply();
            _multiplier.SettingChanged += (_, __) => Apply();
        }

        internal static void Apply()
        {
            // Does nothing before Bind or while ObjectDB does not exist.
            if (_enabled == null || ObjectDB.instance == null) return;

            _excludeSet = ParseExclude(_exclude.Value);
            _overrideMap = ParseOverrides(_overrides.Value);

            var changed = 0;
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                var shared = drop?.m_itemData?.m_shared;
                if (shared == null) continue;

                var name = go.name;
                var original = shared.m_maxStackSize;
                // Wood at 50 with Multiplier 3 is written as 150. A later Apply sees 150, equal to
                // the written value, and keeps base 50, so Multiplier 2 then gives 100, not 300.
                // If another mod had set 80 instead, 80 becomes the base.
                if (!BaseStack.TryGetValue(name, out var baseStack)
                    || !WrittenStack.TryGetValue(name, out var written)
                    || written != original)
                {
                    // Changed by someone else since our last apply: this value is the
                    // new vanilla limit, not something we wrote.
                    baseStack = original;
                    BaseStack[name] = baseStack;
                }

                var target = Target(name, baseStack, shared);
                if (target != original)
                {
                    shared.m_maxStackSize = target;
                    changed++;
                }
                // Recorded even when the value is unchanged, so the next Apply can tell its own
                // value from someone else's.
                WrittenStack[name] = target;
            }

            if (changed > 0)
            {
                Plugin.Log.LogInfo($"Stacks: changed {changed} item limits "
                    + $"(multiplier {_multiplier.Value}, {_overrideMap.Count} overrides, "
                    + $"{_excludeSet.Count} excluded)");
            }
        }

        /// <summary>
        /// Checks run in order. Off, durability or excluded return the base. An override wins next,
        /// even for an item that does not stack. Items at 1 or below stay. The rest are multiplied,
        /// for example 20 at 1.5 gives 30, clamped to 1 through 65535.
        /// </summary>
        private static int Target(string name, int baseStack, ItemDrop.ItemData.SharedData shared)
        {
            if (!_enabled.Value) return baseStack;
            if (shared.m_useDurability || _excludeSet.Contains(name)) return baseStack;
            if (_overrideMap.TryGetValue(name, out var exact)) return exact;
            if (baseStack <= 1) return baseStack;

            return Mathf.Clamp(Mathf.RoundToInt(baseStack * _multiplier.Value), 1, MaxStack);
        }

        private static HashSet<string> ParseExclude(string value)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (value ?? "").Split(','))
            {
                var trimmed = part.Trim();
                if (trimmed.Length > 0) set.Add(trimmed);
            }
            return set;
        }

        private static Dictionary<string, int> ParseOverrides(string value)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (value ?? "").Split(','))
            {
                var trimmed = part.Trim();
                if (trimmed.Length == 0) continue;

                var colon = trimmed.IndexOf(':');
                // A colon at 0 or -1 means an empty name or no colon; these entries, unreadable
                // amounts and amounts below 1 are warned about and skipped.
                if (colon <= 0 || !int.TryParse(trimmed.Substring(colon + 1).Trim(), out var amount) || amount < 1)
                {
                    Plugin.Log.LogWarning($"Stacks: cannot read override '{trimmed}', expected Prefab:Amount");
                    continue;
                }
                // A repeated prefab keeps its last amount; Stone:99999 is stored as 65535.
                map[trimmed.Substring(0, colon).Trim()] = Math.Min(amount, MaxStack);
            }
            return map;
        }

        [HarmonyPatch]
        private static class KeepLoadedStackPatch
        {
            /// <summary>
            /// Picks the Inventory.AddItem overload with more than three parameters whose first
            /// three are int, int and float.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                foreach (var method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
                {
                    var p = method.GetParameters();
                    if (method.Name == "AddItem" && p.Length > 3 && p[0].ParameterType == typeof(int)
                        && p[1].ParameterType == typeof(int) && p[2].ParameterType == typeof(float))
                        return method;
                }
                return null;
            }

            // The first cut of a loaded stack to the item's limit is replaced by a cut to
            // MaxStack, so the loaded stack keeps its size.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var min = AccessTools.Method(typeof(Mathf), nameof(Mathf.Min), new[] { typeof(int), typeof(int) });
                var keep = AccessTools.Method(typeof(KeepLoadedStackPatch), nameof(LoadedStack));
                var replaced = false;
                foreach (var instruction in instructions)
                {
                    // Only the first Mathf.Min(int,int) call is swapped. LoadedStack takes the
                    // same two ints and returns one, so the evaluation stack stays as before, and
                    // the labels move over so jumps to that call still land.
                    if (!replaced && instruction.Calls(min))
                    {
                        replaced = true;
                        yield return new CodeInstruction(OpCodes.Call, keep).MoveLabelsFrom(instruction);
                    }
                    else
                    {
                        yield return instruction;
                    }
                }
                if (!replaced)
                    Plugin.Log.LogWarning("Stacks: Inventory.AddItem layout changed, oversized stacks will be cut on load");
            }

            /// <summary>
            /// Ignores maxStack: a loaded 300 of an item limited to 150 stays 300, and 70000
            /// becomes 65535.
            /// </summary>
            private static int LoadedStack(int stack, int maxStack) => Math.Min(stack, MaxStack);
        }
    }
}

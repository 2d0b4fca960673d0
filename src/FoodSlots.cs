using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace QUAVETO
{
    // Up to five different foods at once; the fourth and fifth slots give less by their penalties.
    internal static class FoodSlots
    {
        internal const int VanillaSlots = 3;
        internal const int MaxSlots = 5;

        private static ConfigEntry<int> _slots;
        private static ConfigEntry<int> _slot4Penalty;
        private static ConfigEntry<int> _slot5Penalty;

        // Hud.UpdateFood works with parallel arrays of the three food HUD frames; extra slots
        // get their own copies of those frames. Vanilla arrays keep their original frames.
        private static readonly FieldInfo BarsField = AccessTools.Field(typeof(Hud), "m_foodBars");
        private static readonly FieldInfo IconsField = AccessTools.Field(typeof(Hud), "m_foodIcons");
        private static readonly FieldInfo TimesField = AccessTools.Field(typeof(Hud), "m_foodTime");
        // Frames cloned above the vanilla three, with the slot index each one stands for.
        private static readonly List<KeyValuePair<GameObject, int>> ExtraFrames = new List<KeyValuePair<GameObject, int>>();

        internal static void Bind(ConfigFile config)
        {
            _slots = ConfigCategories.BindConfig(config, "Food", "Slots", 4,
                "EN: How many different foods can be eaten at once, 3 to 5. Vanilla is 3. Lowering it never removes food already eaten; it only stops new meals until one runs out. RU: Сколько разных блюд можно съесть одновременно, от 3 до 5. Ваниль 3. Уменьшение не отнимает уже съеденное, просто новое не съесть, пока что-то не закончится.",
                true, 4, new AcceptableValueRange<int>(FoodSlots.VanillaSlots, FoodSlots.MaxSlots));
            BindPenalties(config);
        }

        public static int Slots()
        {
            // Before Bind runs, or with an out-of-range value, the limit falls back to the vanilla
            // 3 or is clamped to 3..5.
            return Mathf.Clamp(_slots?.Value ?? FoodSlots.VanillaSlots, FoodSlots.VanillaSlots, FoodSlots.MaxSlots);
        }

        internal static void BindPenalties(ConfigFile config)
        {
            _slot4Penalty = ConfigCategories.BindConfig(config, "Food", "Slot4Penalty", 50,
                "EN: Percent taken off the health, stamina, eitr and health regen of the food in the 4th slot. 50 = it gives half. 0 = full value, 100 = nothing. Slots follow the order foods were eaten, as on the HUD; when an earlier food runs out, the later ones move up and get their full value back. RU: Сколько процентов здоровья, выносливости, эйтра и регена здоровья срезается у еды в 4-й ячейке. 50 = даёт половину. 0 = полностью, 100 = ничего. Ячейки идут в порядке, в котором еда съедена, как на экране; когда закончится более ранняя еда, поздние сдвигаются вверх и снова дают полное значение.",
                true, 5, new AcceptableValueRange<int>(0, 100));
            _slot5Penalty = ConfigCategories.BindConfig(config, "Food", "Slot5Penalty", 75,
                "EN: Percent taken off the food in the 5th slot. 75 = it gives a quarter. RU: Сколько процентов срезается у еды в 5-й ячейке. 75 = даёт четверть.", true, 6, new AcceptableValueRange<int>(0, 100));
        }

        // Multiplier applied to the food eaten in each slot; index 3 is the 4th, 4 is the 5th.
        internal static float SlotFactor(int index)
        {
            if (index == 3)
            {
                // Example: penalty 50 gives a factor of 0.5, and 100 gives 0.
                return 1f - Mathf.Clamp(_slot4Penalty?.Value ?? 50, 0, 100) / 100f;
            }
            if (index >= 4)
            {
                return 1f - Mathf.Clamp(_slot5Penalty?.Value ?? 75, 0, 100) / 100f;
            }
            return 1f;
        }

        // Regen the way vanilla computes it, scaled by the food's slot (the list is in the order
        // the HUD shows them).
        public static float Regen(Player.Food food, Player player)
        {
            float regen = food?.m_item?.m_shared?.m_foodRegen ?? 0f;
            List<Player.Food> foods = player != null ? player.GetFoods() : null;
            // IndexOf gives -1 for a food not in the list, and SlotFactor(-1) is 1, so such a food
            // keeps its full regen.
            return foods != null ? regen * SlotFactor(foods.IndexOf(food)) : regen;
        }

        // Copies the three food HUD frames for each extra slot, so the HUD shows every eaten food
        // with its own timer; repeated calls are no-ops once the frames exist.
        private static void ExtendHud(Hud hud)
        {
            // The fields are read by reflection. If any is missing or not an array, the HUD is
            // left as it is.
            if (!(BarsField?.GetValue(hud) is Array bars) || !(IconsField?.GetValue(hud) is Array icons) || !(TimesField?.GetValue(hud) is Array times))
            {
                return;
            }
            int count = Math.Min(bars.Length, Math.Min(icons.Length, times.Length));
            // Five frames or more means the HUD is already extended; fewer than two leaves no pair
            // to measure the step between slots.
            if (count >= FoodSlots.MaxSlots || count < 2)
            {
                return;
            }
            Array[] parts = { bars, icons, times };
            List<Component[]> extra = new List<Component[]>();
            // One entry for each slot from count up to MaxSlots: with 3 frames that is 2 extra
            // slots.
            for (int index = 1; count - 1 + index < FoodSlots.MaxSlots; index++)
            {
                extra.Add(new Component[3]);
            }
            // One set of copies per slot root; each part is found in the copies by its child path.
            Dictionary<Transform, Transform[]> roots = new Dictionary<Transform, Transform[]>();
            for (int part = 0; part < 3; part++)
            {
                Component last = (Component)parts[part].GetValue(count - 1);
                Component previous = (Component)parts[part].GetValue(count - 2);
                // Roots are looked up in both directions so that a part sharing a parent with the
                // other parts maps to one root, which is cloned only once.
                Transform rootA = SlotRoot(last.transform, previous.transform);
                Transform rootB = SlotRoot(previous.transform, last.transform);
                if (rootA == null || rootB == null)
                {
                    continue;
                }
                if (!roots.TryGetValue(rootA, out Transform[] copies))
                {
                    // Cloning happens once per distinct root, so parts under a common root share
                    // the same copies.
                    copies = CloneSlot(rootA, rootB, extra.Count, count);
                    roots[rootA] = copies;
                }
                List<int> path = PathFrom(rootA, last.transform);
                for (int index = 0; index < extra.Count; index++)
                {
                    Transform copy = copies[index];
                    Component clone = FollowPath(copy, path);
                    // Each copy resolves to the same component type as the original frame, or to
                    // null when the path breaks.
                    extra[index][part] = clone != null ? clone.GetComponent(last.GetType()) : null;
                }
            }
            // A mod may restructure the HUD in ways the copies cannot follow; then only the
            // vanilla three are shown.
            foreach (Component[] slot in extra)
            {
                if (slot[0] == null || slot[1] == null || slot[2] == null)
                {
                    Shared.Log.LogWarning("QUAVETO: food HUD layout not recognized; extra foods work but are not shown.");
                    return;
                }
            }
            // The arrays are replaced only when every extra slot has all three parts, so
            // Hud.UpdateFood never meets a null entry.
            BarsField.SetValue(hud, Grow(bars, extra, 0));
            IconsField.SetValue(hud, Grow(icons, extra, 1));
            TimesField.SetValue(hud, Grow(times, extra, 2));
            List<string> rootNames = new List<string>();
            foreach (Transform rootTransform in roots.Keys)
            {
                rootNames.Add(rootTransform.name);
            }
            Shared.Log.LogInfo("QUAVETO: food HUD has " + FoodSlots.MaxSlots + " slots, cloned " + string.Join(", ", rootNames.ToArray()));
            // The copies start hidden; the UpdateFood postfix shows the frames their slots need.
            foreach (Component[] copy in extra)
            {
                foreach (Component part in copy)
                {
                    part.gameObject.SetActive(false);
                }
            }
            ExtraFrames.Clear();
            foreach (KeyValuePair<Transform, Transform[]> entry in roots)
            {
                bool vanilla = false;
                for (int part = 0; part < 3; part++)
                {
                    // A root that is itself a vanilla frame part is not listed in ExtraFrames, so
                    // the postfix does not toggle it; these copies are still hidden by the loop
                    // above.
                    vanilla |= ((Component)parts[part].GetValue(count - 1)).transform == entry.Key;
                }
                if (vanilla)
                {
                    continue;
                }
                for (int index = 0; index < entry.Value.Length; index++)
                {
                    // The stored index is the slot number, 3 or 4, compared against the shown
                    // count in the postfix.
                    ExtraFrames.Add(new KeyValuePair<GameObject, int>(entry.Value[index].gameObject, count + index));
                }
            }
        }

        // The last two frames sit side by side, so the gap between them is the step for each
        // copy; frames on the same spot step up by their own height.
        private static Transform[] CloneSlot(Transform root, Transform previousRoot, int count, int have)
        {
            Vector3 step = root.position - previousRoot.position;
            // Frames stacked on the same spot give a near-zero step, so each copy instead moves up
            // by its own scaled height plus 10%.
            if (step.sqrMagnitude < 0.0001f && root is RectTransform own)
            {
                step = Vector3.up * own.rect.height * own.lossyScale.y * 1.1f;
            }
            Transform[] copies = new Transform[count];
            for (int index = 1; index <= count; index++)
            {
                // Instantiating with worldPositionStays false keeps the copy's local layout under
                // the same parent; its world position is then set after.
                GameObject clone = UnityEngine.Object.Instantiate(root.gameObject, root.parent, false);
                Transform transform = clone.transform;
                // The name suffix is the zero-based slot index, so a HUD with 3 frames gets
                // _quaveto_3 and _quaveto_4.
                transform.name = root.name + "_quaveto_" + (have - 1 + index);
                transform.position = root.position + step * index;
                copies[index - 1] = transform;
            }
            return copies;
        }

        // The highest ancestor of target that contains the last frame but not the one before:
        // the frame's own root, whether it sits directly under a list or under a wrapper.
        private static Transform SlotRoot(Transform target, Transform other)
        {
            // If other lies inside target, no ancestor separates the two frames.
            if (other.IsChildOf(target))
            {
                return null;
            }
            for (Transform root = target; root.parent != null; root = root.parent)
            {
                // Stops at the first ancestor whose parent also holds other, which is the highest
                // node that is target's alone.
                if (other.IsChildOf(root.parent))
                {
                    return root;
                }
            }
            return null;
        }

        private static Array Grow(Array source, List<Component[]> added, int part)
        {
            // Keeps the runtime element type of the original array so the reflected field accepts
            // the new array.
            Array result = Array.CreateInstance(source.GetType().GetElementType(), source.Length + added.Count);
            Array.Copy(source, result, source.Length);
            for (int index = 0; index < added.Count; index++)
            {
                result.SetValue(added[index][part], source.Length + index);
            }
            return result;
        }

        // The child indexes from root down to target; empty means target is the root itself.
        private static List<int> PathFrom(Transform root, Transform target)
        {
            List<int> path = new List<int>();
            for (Transform current = target; current != null && current != root; current = current.parent)
            {
                // Sibling indexes are valid in a clone because Instantiate keeps the child order.
                path.Insert(0, current.GetSiblingIndex());
            }
            return path;
        }

        // The child of root at the end of path, or null when the copy's hierarchy is missing any
        // step of it; every copy takes the same road to its own frame.
        private static Transform FollowPath(Transform root, List<int> path)
        {
            Transform current = root;
            foreach (int index in path)
            {
                if (current == null || index >= current.childCount)
                {
                    return null;
                }
                current = current.GetChild(index);
            }
            return current;
        }

        // Health, stamina and eitr of each food, scaled by its slot.
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class TotalFoodValuePatch
        {
            private static bool Prefix(Player __instance, out float hp, out float stamina, out float eitr)
            {
                // Replaces the vanilla sum entirely; returning false skips the original method.
                // Slots past the fourth use the fifth's factor.
                hp = __instance.m_baseHP;
                stamina = __instance.m_baseStamina;
                eitr = 0f;
                List<Player.Food> foods = __instance.GetFoods();
                for (int index = 0; index < foods.Count; index++)
                {
                    float factor = SlotFactor(index);
                    hp += foods[index].m_health * factor;
                    stamina += foods[index].m_stamina * factor;
                    eitr += foods[index].m_eitr * factor;
                }
                return false;
            }
        }

        // The reduction also applies to the food regen Player.UpdateFood gives back on its own.
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class FoodRegenPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                FieldInfo item = AccessTools.Field(typeof(Player.Food), nameof(Player.Food.m_item));
                FieldInfo shared = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared));
                FieldInfo foodRegen = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_foodRegen));
                MethodInfo regen = AccessTools.Method(typeof(FoodSlots), nameof(FoodSlots.Regen));
                List<CodeInstruction> list = new List<CodeInstruction>(instructions);
                // Looks for the food.m_item.m_shared.m_foodRegen load and turns it into
                // Regen(food, this). The food stays on the stack, Ldarg_0 pushes the player, and
                // the field load is dropped. Only the first match is changed.
                for (int index = 2; index < list.Count; index++)
                {
                    if (list[index].LoadsField(foodRegen) && list[index - 1].LoadsField(shared) && list[index - 2].LoadsField(item))
                    {
                        // Labels move to the new instruction so that jumps into this sequence
                        // still land on it.
                        list[index - 2] = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(list[index - 2]);
                        list[index - 1] = new CodeInstruction(OpCodes.Call, regen);
                        list.RemoveAt(index);
                        return list;
                    }
                }
                Shared.Log.LogWarning("QUAVETO: UpdateFood layout changed; food regen of the 4th and 5th slot is not reduced.");
                return list;
            }
        }

        // The game's own eating limit: CanEat and EatFood compare the food count against 3,
        // which becomes the configured slot count.
        [HarmonyPatch]
        private static class FoodLimitPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Player), "CanEat", new[] { typeof(ItemDrop.ItemData), typeof(bool) });
                yield return AccessTools.Method(typeof(Player), "EatFood", new[] { typeof(ItemDrop.ItemData) });
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
            {
                MethodInfo getFoodCount = AccessTools.PropertyGetter(typeof(List<Player.Food>), "Count");
                MethodInfo limit = AccessTools.Method(typeof(FoodSlots), nameof(FoodSlots.Slots));
                List<CodeInstruction> list = new List<CodeInstruction>(instructions);
                int replaced = 0;
                for (int index = 1; index < list.Count; index++)
                {
                    // Only a literal 3 that directly follows a List<Food>.Count call is replaced,
                    // so other 3s in the method are left alone.
                    if (list[index].opcode == OpCodes.Ldc_I4_3 && list[index - 1].Calls(getFoodCount))
                    {
                        list[index] = new CodeInstruction(OpCodes.Call, limit).MoveLabelsFrom(list[index]);
                        replaced++;
                    }
                }
                if (replaced == 0)
                {
                    Shared.Log.LogWarning("QUAVETO: " + original.Name + " layout changed; the food limit stays at 3 there.");
                }
                return list;
            }
        }

        // The extra frames exist once the three food HUD elements have been found.
        [HarmonyPatch(typeof(Hud), "Awake")]
        private static class HudAwakePatch
        {
            private static void Postfix(Hud __instance)
            {
                try
                {
                    FoodSlots.ExtendHud(__instance);
                }
                catch (Exception exception)
                {
                    Shared.Log.LogWarning("QUAVETO: could not add food slots to the HUD, extra foods still work but are not shown: " + exception.Message);
                }
            }
        }

        // Extra frames are shown for every slot the limit allows and for every food eaten
        // beyond it; the rest stay hidden.
        [HarmonyPatch(typeof(Hud), "UpdateFood")]
        private static class HudUpdateFoodPatch
        {
            private static void Postfix(Player player)
            {
                // Frames stay visible for foods eaten past a lowered limit, so every food still
                // eaten keeps its timer on screen.
                int shown = Math.Max(FoodSlots.Slots(), player != null ? player.GetFoods().Count : 0);
                foreach (KeyValuePair<GameObject, int> extra in ExtraFrames)
                {
                    bool wanted = extra.Value < shown;
                    if (extra.Key != null && extra.Key.activeSelf != wanted)
                    {
                        extra.Key.SetActive(wanted);
                    }
                }
            }
        }
    }
}

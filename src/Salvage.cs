/*
 * Salvage hooks the obliterator's burn so that equipment is removed and its materials come back
 * before the rest burns. The transpiler inserts Take into the burn right after the burn's item
 * list is created, and Give just before the response RPC name is loaded. Take removes salvageable
 * items from the container and sums fractional material amounts per resource prefab into the
 * static Returns map, remembering the obliterator in _current. Give turns those sums into whole
 * items and puts them into the container. The two share static state, so each Take must be
 * followed by its Give; Give clears it again.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// The obliterator gives back part of an equipment item's materials
    /// instead of burning it to coal. Only weapons, armour, shields, tools and
    /// other gear are salvaged; everything else burns as before.
    /// </summary>
    internal static class Salvage
    {
        /// <summary>
        /// Level cap used when an item reports a maximum quality of 100 or more, so the per-level
        /// sum stops at four levels.
        /// </summary>
        private const int MaterialLevels = 4;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _percent;

        internal static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig<bool>(config, "Obliterator", "SalvageEquipment", true,
                "EN: When true, weapons, armor, shields, tools and other equipment put into the obliterator give back part of the materials they cost up to their quality (ReturnPercent), instead of coal. Arrows, food and everything else still burn to coal. RU: Если true, оружие, броня, щиты, инструменты и прочее снаряжение в мусоросжигателе возвращают часть материалов, потраченных на них до их уровня (ReturnPercent), вместо угля. Стрелы, еда и всё остальное по-прежнему сгорают в уголь.",
                true, 1, null, null, null);
            _percent = ConfigCategories.BindConfig<int>(config, "Obliterator", "ReturnPercent", 25,
                "EN: Percent of the materials that comes back. A level 1 iron helmet (20 iron) gives 5 iron; at level 4 (55 iron spent) about 14. Fractions add up over one burn, the rest is a chance for one more. RU: Сколько процентов материалов возвращается. Железный шлем 1-го уровня (20 железа) даёт 5 железа, 4-го уровня (потрачено 55) — около 14. Дробные части за одно сжигание складываются, остаток — шанс на ещё одну штуку.",
                true, 2, new AcceptableValueRange<int>(1, 100), null, null);
        }

        /// <summary>
        /// Item types not in this set are never removed by Take, so they stay in the container and
        /// burn as before.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.ItemType> Equipment = new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Tool,
            ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Torch,
            ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Hands, ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Utility,
            ItemDrop.ItemData.ItemType.Trinket,
        };

        /// <summary>
        /// Keyed by the resource's prefab, so materials from several items in one burn add up
        /// before any rounding.
        /// </summary>
        private static readonly Dictionary<GameObject, float> Returns = new Dictionary<GameObject, float>();
        /// <summary>
        /// Items are gathered here and removed only after the GetAllItems loop, not while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Burned = new List<ItemDrop.ItemData>();
        private static Incinerator _current;

        public static void Take(Incinerator incinerator)
        {
            // Resetting first means a disabled or early-exiting call leaves Give nothing from an
            // earlier burn.
            _current = null;
            Returns.Clear();
            if (_enabled == null || !_enabled.Value || incinerator == null || incinerator.m_container == null || ObjectDB.instance == null)
            {
                return;
            }
            var inventory = incinerator.m_container.GetInventory();
            float percent = Mathf.Clamp(_percent.Value, 1, 100) / 100f;
            Burned.Clear();
            foreach (var item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || !Equipment.Contains(item.m_shared.m_itemType))
                {
                    continue;
                }
                var recipe = ObjectDB.instance.GetRecipe(item);
                if (recipe == null || recipe.m_resources == null)
                {
                    continue;
                }
                // A maximum quality of 0 counts as 1 level, and the item's quality is then clamped
                // into 1..maxLevels.
                int maxLevels = Mathf.Max(1, item.m_shared.m_maxQuality);
                if (maxLevels >= 100)
                {
                    maxLevels = MaterialLevels;
                }
                int level = Mathf.Clamp(item.m_quality, 1, maxLevels);
                // Scales by how much of one craft the stack is: a stack of 10 from a recipe that
                // yields 20 returns half the materials.
                float stackRatio = item.m_stack / (float)Mathf.Max(1, recipe.m_amount);
                bool salvaged = false;
                foreach (var resource in recipe.m_resources)
                {
                    // Resources flagged as not recoverable and upgrade-only resources give nothing
                    // back.
                    if (resource == null || resource.m_resItem == null || !resource.m_recover || resource.m_upgraderResource)
                    {
                        continue;
                    }
                    int amount = 0;
                    // Sums the cost of every level up to the item's own. Per the ReturnPercent
                    // text, a level 4 iron helmet spent 55 iron, and at 25% that is 13.75.
                    for (int step = 1; step <= level; step++)
                    {
                        amount += resource.GetAmount(step);
                    }
                    if (amount <= 0)
                    {
                        continue;
                    }
                    var key = resource.m_resItem.gameObject;
                    Returns.TryGetValue(key, out float existing);
                    Returns[key] = existing + amount * percent * stackRatio;
                    salvaged = true;
                }
                // Only an item that yielded at least one resource is taken out; the rest burns
                // normally.
                if (salvaged)
                {
                    Burned.Add(item);
                }
            }
            foreach (var item in Burned)
            {
                inventory.RemoveItem(item);
            }
            Burned.Clear();
            // Give only runs its loop when something was recorded.
            if (Returns.Count > 0)
            {
                _current = incinerator;
            }
        }

        public static void Give()
        {
            var incinerator = _current;
            // Cleared before use so a second Give with no Take in between does nothing.
            _current = null;
            if (incinerator == null || Returns.Count == 0)
            {
                Returns.Clear();
                return;
            }
            var inventory = incinerator.m_container.GetInventory();
            var outside = incinerator.transform.position + incinerator.transform.forward + Vector3.up;
            foreach (var kv in Returns)
            {
                // The fraction is a chance for one more: 13.75 gives 13, plus one more when
                // Random.value falls below 0.75.
                int amount = Mathf.FloorToInt(kv.Value);
                if (Random.value < kv.Value - amount)
                {
                    amount++;
                }
                // Whatever AddTo reports as left over is handed to Drop at a point one unit in
                // front of and one unit above the obliterator.
                int left = Transfer.AddTo(inventory, kv.Key.name, amount);
                Transfer.Drop(kv.Key.name, left, outside);
            }
            Returns.Clear();
        }

        /// <summary>Incinerate's inner enumerator method does the burning, so the call is patched inline.</summary>
        [HarmonyLib.HarmonyPatch]
        private static class BurnPatch
        {
            private static MethodBase TargetMethod()
            {
                return HarmonyLib.AccessTools.EnumeratorMoveNext(
                    HarmonyLib.AccessTools.Method(typeof(Incinerator), "Incinerate"));
            }

            private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions, MethodBase original)
            {
                var listCtor = HarmonyLib.AccessTools.Constructor(typeof(List<ItemDrop>), System.Type.EmptyTypes);
                // Inside the enumerator, ldarg_0 is the enumerator itself and this field holds the
                // Incinerator that owns it; it is passed to Take.
                var owner = HarmonyLib.AccessTools.Field(original.DeclaringType, "<>4__this");
                var take = HarmonyLib.AccessTools.Method(typeof(Salvage), nameof(Take));
                var give = HarmonyLib.AccessTools.Method(typeof(Salvage), nameof(Give));
                var list = new List<HarmonyLib.CodeInstruction>(instructions);
                bool stored = false, giveAdded = false;
                for (int i = 0; i < list.Count; i++)
                {
                    // Anchors on the first new List<ItemDrop>() whose result is stored straight
                    // away. Take goes after the store, and i += 4 together with the loop's own
                    // step skips the store and the three inserted instructions.
                    if (!stored && owner != null && list[i].opcode == OpCodes.Newobj && Equals(list[i].operand, listCtor) && i + 1 < list.Count
                        && (list[i + 1].opcode == OpCodes.Stfld || list[i + 1].opcode.Name.StartsWith("stloc")))
                    {
                        list.InsertRange(i + 2, new[]
                        {
                            new HarmonyLib.CodeInstruction(OpCodes.Ldarg_0),
                            new HarmonyLib.CodeInstruction(OpCodes.Ldfld, owner),
                            new HarmonyLib.CodeInstruction(OpCodes.Call, take),
                        });
                        stored = true;
                        i += 4;
                        continue;
                    }
                    // Give runs before the RPC name is pushed, so the returned materials are
                    // already in the container when the response goes out. MoveLabelsFrom lets
                    // branches that targeted the ldstr run Give first.
                    if (stored && list[i].opcode == OpCodes.Ldstr && list[i].operand as string == "RPC_IncinerateRespons")
                    {
                        list.Insert(i, new HarmonyLib.CodeInstruction(OpCodes.Call, give).MoveLabelsFrom(list[i]));
                        giveAdded = true;
                        break;
                    }
                }
                // The instruction list is returned whether or not both anchors were found; only
                // the warning tells the two cases apart.
                if (!stored || !giveAdded)
                {
                    Shared.Log.LogWarning("QUAVETO: Incinerator.Incinerate layout changed; the obliterator does not salvage equipment.");
                }
                return list;
            }
        }
    }
}

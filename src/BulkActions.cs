/*
 * While the bulk key or the gamepad alternative-action button is held, prefixes on the smelter's
 * add-ore and add-fuel handlers take matching items from the local player's inventory up to the
 * free room. They pass the items to Transfer.Fill and show a center message, and they skip the
 * original only when something moved. A postfix on Player.Interact runs after the normal use of a
 * Pickable or Beehive and then uses neighbours found in a physics sphere until the target cap is
 * reached. Hover-text postfixes append a cached key hint. Bind must run first, since every check
 * reads its config entries.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Hold the bulk key while pressing Use and a smelter, kiln and the like get as much fuel or ore as your
    /// inventory holds, and a plant, bush, mushroom or beehive is harvested along with the ones around it.
    /// Fuel is capped at what still fits, rounded down to whole units.
    /// </summary>
    internal static class BulkActions
    {
        /// <summary>
        /// Shared buffer for OverlapSphereNonAlloc, reused by every harvest and never cleared. Only
        /// the indices below the returned count are current, and colliders beyond 1024 in the
        /// sphere are not returned.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[1024];
        /// <summary>
        /// Components already handled in the current harvest pass, matched by component identity.
        /// It is emptied before and after each pass.
        /// </summary>
        private static readonly HashSet<Component> Seen = new HashSet<Component>();
        /// <summary>
        /// Finished hint strings keyed by their English text. They are valid only for the pad
        /// state, key and language recorded in _hintPad, _hintKey and _hintLanguage.
        /// </summary>
        private static readonly Dictionary<string, string> Hints = new Dictionary<string, string>();
        private static KeyCode _hintKey = KeyCode.None;

        /// <summary>
        /// Set once in Bind from Shared.Replaced. When true, On reports every feature as off.
        /// </summary>
        private static bool _replaced;
        private static ConfigEntry<KeyCode> _key;
        private static ConfigEntry<bool> _hints, _feed, _harvest;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<int> _maxTargets;
        private static ConfigEntry<bool> _sameType, _beehives;
        /// <summary>
        /// Layer mask for the harvest sphere, built on the first harvest. Zero means it has not
        /// been built yet.
        /// </summary>
        private static int _harvestMask;
        private static bool _hintPad;
        private static string _hintLanguage;

        internal static void Bind(ConfigFile config)
        {
            _replaced = Shared.Replaced("com.jongr.jgqol", "bulk filling and harvesting");
            _key = ConfigCategories.BindConfig(config, "BulkActions", "Key", KeyCode.LeftShift,
                "EN: Hold this key while pressing Use to fill a smelter completely or harvest everything around. On a " +
                "gamepad it is the alternative-action button. Your own setting. RU: Удерживайте эту клавишу при " +
                "нажатии «Использовать», чтобы загрузить печь целиком или собрать всё вокруг. На геймпаде — кнопка " +
                "альтернативного действия. Личная настройка.",
                false, 1);
            _hints = ConfigCategories.BindConfig(config, "BulkActions", "ShowHints", true,
                "EN: Shows the bulk key in the hover text of smelters, plants and beehives. Your own setting. RU: " +
                "Показывает клавишу массового действия в подсказке у печей, растений и ульев. Личная настройка.",
                false, 2);
            _feed = ConfigCategories.BindConfig(config, "BulkActions", "FillSmelters", true,
                "EN: Bulk key + Use fills a smelter, kiln, blast furnace and so on with as much fuel or ore from " +
                "your inventory as fits. RU: Клавиша + «Использовать» загружает печь, угольную яму, доменную печь и " +
                "т. п. топливом или рудой из инвентаря, сколько влезет.",
                true, 3);
            _harvest = ConfigCategories.BindConfig(config, "BulkActions", "Harvest", true,
                "EN: Bulk key + Use on a plant, bush or mushroom also harvests the ones around it. RU: Клавиша + " +
                "«Использовать» на растении, кусте или грибе собирает и соседние.",
                true, 4);
            _radius = ConfigCategories.BindConfig(config, "BulkActions", "HarvestRadius", 10f,
                "EN: Radius in meters of bulk harvesting. RU: Радиус массового сбора в метрах.",
                true, 5, new AcceptableValueRange<float>(1f, 50f));
            _maxTargets = ConfigCategories.BindConfig(config, "BulkActions", "HarvestMaxTargets", 50,
                "EN: At most this many plants or beehives per bulk harvest, including the one you use. RU: Не больше " +
                "стольких растений или ульев за один массовый сбор, включая тот, который вы используете.",
                true, 6, new AcceptableValueRange<int>(1, 500));
            _sameType = ConfigCategories.BindConfig(config, "BulkActions", "HarvestSameTypeOnly", true,
                "EN: When true, bulk harvest takes only plants that give the same item as the one you use. RU: Если " +
                "true, массовый сбор берёт только растения, дающие то же, что и выбранное.",
                true, 7);
            _beehives = ConfigCategories.BindConfig(config, "BulkActions", "HarvestBeehives", true,
                "EN: Bulk key + Use on a beehive also empties the beehives around it. RU: Клавиша + «Использовать» " +
                "на улье собирает мёд и из соседних ульев.",
                true, 8);
        }

        /// <summary>
        /// A feature counts as on only if nothing replaced it, Bind has bound the entry, and its
        /// value is true. The ShowHints entry is read directly by the hint patches in addition to
        /// this check.
        /// </summary>
        private static bool On(ConfigEntry<bool> entry)
        {
            return !_replaced && entry != null && entry.Value;
        }

        /// <summary>
        /// A key set to None turns off only the keyboard path. The gamepad button still counts
        /// whenever a gamepad is active.
        /// </summary>
        private static bool Held()
        {
            return (_key != null && _key.Value != KeyCode.None && ZInput.GetKey(_key.Value))
                || (ZInput.IsGamepadActive() && ZInput.GetButton("JoyAltKeys"));
        }

        /// <summary>
        /// Builds the hint line: a line break, then the key combination in yellow bold inside
        /// brackets, then the action text. Localize is applied only to the bracket part, so the
        /// $KEY tokens resolve, while the English or Russian text is appended as it is.
        /// </summary>
        private static string Hint(string english, string russian)
        {
            bool pad = ZInput.IsGamepadActive();
            KeyCode key = _key.Value;
            string language = Shared.Language();
            // Language is compared by reference, so a new string instance with the same text still
            // empties the cache. Switching from keyboard to gamepad also empties it, and the next
            // call builds the "$KEY_JoyAltKeys + $KEY_JoyUse" form.
            if (pad != _hintPad || key != _hintKey || !ReferenceEquals(language, _hintLanguage))
            {
                _hintPad = pad;
                _hintKey = key;
                _hintLanguage = language;
                Hints.Clear();
            }

            string hint;
            if (!Hints.TryGetValue(english, out hint))
            {
                // On keyboard, the KeyCode's enum name is used as written, for example "LeftShift
                // + $KEY_Use".
                string name = pad ? "$KEY_JoyAltKeys + $KEY_JoyUse" : key + " + $KEY_Use";
                hint = Localization.instance.Localize("\n[<color=yellow><b>" + name + "</b></color>] ") +
                       (Shared.IsRussian() ? russian : english);
                Hints[english] = hint;
            }
            return hint;
        }

        /// <summary>
        /// Takes up to count of anything made of the prefab, and reports whether any of it was cheated.
        /// </summary>
        private static int RemovePrefab(Inventory inventory, string prefab, int count, out bool cheated)
        {
            cheated = false;
            int removed = 0;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            // Walks the item list from the end and stops once count is reached. Items are matched
            // by the name of their drop prefab. For count 30 with two matching stacks of 20, it
            // takes 20 from the later stack and 10 from the earlier one.
            for (int i = items.Count - 1; i >= 0 && removed < count; i--)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != prefab)
                {
                    continue;
                }

                int amount = Mathf.Min(item.m_stack, count - removed);
                // If any stack that was taken is flagged cheated, the whole batch is reported as
                // cheated.
                cheated = cheated || item.m_cheated;
                inventory.RemoveItem(item, amount);
                removed += amount;
            }
            return removed;
        }

        private static void Added(Humanoid user, string prefab, int count)
        {
            GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
            // Uses the item's shared display name from the prefab's ItemDrop, which the message
            // then localizes. It falls back to the raw prefab name when ZNetScene has no such
            // prefab.
            string name = prefabObject != null ? prefabObject.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : prefab;
            user.Message(MessageHud.MessageType.Center, "$msg_added " + name + " x" + count, 0, null);
        }

        /// <summary>
        /// Compares the prefabs of the items the pickables give. If either one has no item prefab
        /// set, it compares the prefab names of the objects themselves instead.
        /// </summary>
        private static bool SameType(Pickable bush, Pickable other)
        {
            if (bush.m_itemPrefab == null || other.m_itemPrefab == null)
            {
                return Utils.GetPrefabName(bush.gameObject) == Utils.GetPrefabName(other.gameObject);
            }
            return bush.m_itemPrefab == other.m_itemPrefab;
        }

        internal static int HoneyLevel(Beehive beehive)
        {
            ZNetView view = beehive.GetComponent<ZNetView>();
            // Reads the synced honey level from the hive's ZDO. It returns 0 when there is no
            // valid network view, so such hives are treated as empty.
            return view != null && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_level) : 0;
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
        private static class OrePatch
        {
            private static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                // Returning true lets the original OnAddOre run unchanged. This happens for other
                // users, when the key is not held, or when the smelter has no conversions.
                if (!On(_feed) || user != Player.m_localPlayer || !Held() || __instance.m_conversion == null)
                {
                    return true;
                }

                ZNetView view = __instance.GetComponent<ZNetView>();
                // Free room is the ore capacity minus what Transfer.Queue reports as already
                // queued. For a capacity of 10 with 4 queued, room is 6.
                int room = __instance.m_maxOre - Transfer.Queue(__instance);
                if (view == null || !view.IsValid() || room <= 0)
                {
                    return true;
                }

                Inventory inventory = user.GetInventory();
                int total = 0;
                foreach (Smelter.ItemConversion conversion in __instance.m_conversion)
                {
                    string prefab = conversion != null && conversion.m_from != null ? conversion.m_from.gameObject.name : null;
                    // When a specific item is being used, only the conversion whose input prefab
                    // matches it is filled. With no item, every conversion is tried in list order.
                    if (prefab == null || (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name != prefab))
                    {
                        continue;
                    }

                    bool cheated;
                    // Each conversion asks only for the room that is still left. With room 6, 4
                    // copper and 5 tin, copper gives 4 and tin is then asked for 2.
                    int amount = RemovePrefab(inventory, prefab, room - total, out cheated);
                    if (amount > 0)
                    {
                        Transfer.Fill(view, prefab, amount, cheated, ZDOID.None);
                        Added(user, prefab, amount);
                        total += amount;
                    }
                    if (total >= room)
                    {
                        break;
                    }
                }

                // Nothing was moved, so the original method handles the use as usual.
                if (total == 0)
                {
                    return true;
                }
                // Setting the result and returning false reports the use as handled and skips the
                // original.
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
        private static class FuelPatch
        {
            private static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                if (!On(_feed) || user != Player.m_localPlayer || !Held() || __instance.m_fuelItem == null)
                {
                    return true;
                }

                ZNetView view = __instance.GetComponent<ZNetView>();
                string prefab = __instance.m_fuelItem.gameObject.name;
                // Room is the free fuel rounded down to whole units. The 0.001 keeps a value a
                // hair under a whole number from losing a unit. For example, 20 − 12.5 gives 7,
                // while 7.9996 becomes 8.
                int room = Mathf.FloorToInt(__instance.m_maxFuel - Transfer.Fuel(__instance) + 0.001f);
                // Using an item that is not this smelter's fuel falls through to the original
                // method.
                if (view == null || !view.IsValid() || room <= 0 || (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name != prefab))
                {
                    return true;
                }

                bool cheated;
                int amount = RemovePrefab(user.GetInventory(), prefab, room, out cheated);
                if (amount == 0)
                {
                    return true;
                }
                Transfer.Fill(view, prefab, amount, cheated, ZDOID.None);
                Added(user, prefab, amount);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddOre))]
        private static class OreHintPatch
        {
            private static void Postfix(ref string __result)
            {
                if (On(_feed) && _hints.Value && !string.IsNullOrEmpty(__result))
                {
                    __result = __result + Hint("Fill up", "Загрузить всё");
                }
            }
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
        private static class FuelHintPatch
        {
            private static void Postfix(ref string __result)
            {
                if (On(_feed) && _hints.Value && !string.IsNullOrEmpty(__result))
                {
                    __result = __result + Hint("Fill up", "Загрузить всё");
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
        private static class HarvestPatch
        {
            /// <summary>
            /// The original Interact has already used go, so this loop only reaches the neighbours.
            /// Hold-interactions are ignored, so repeated use while holding does not trigger a bulk
            /// pass.
            /// </summary>
            private static void Postfix(Player __instance, GameObject go, bool hold, bool alt)
            {
                if (hold || go == null || __instance != Player.m_localPlayer || !Held())
                {
                    return;
                }

                Pickable bush = go.GetComponentInParent<Pickable>();
                // A Pickable takes priority, and a beehive is looked up only when there is none.
                // The toggle checked below depends on which of the two was found.
                Beehive beehive = bush == null ? go.GetComponentInParent<Beehive>() : null;
                if (bush == null ? (!On(_beehives) || beehive == null) : !On(_harvest))
                {
                    return;
                }

                if (_harvestMask == 0)
                {
                    _harvestMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small");
                }

                Component owner = bush != null ? (Component)bush : beehive;
                // The sphere is centred on the used target and includes trigger colliders.
                int found = Physics.OverlapSphereNonAlloc(owner.transform.position, _radius.Value, Hits, _harvestMask, QueryTriggerInteraction.Collide);
                // The count starts at 1 for the target already used. With HarvestMaxTargets set to
                // 50, at most 49 neighbours are used.
                int harvested = 1;
                Seen.Clear();
                // Marking the used target as seen skips its own colliders in the sphere results.
                Seen.Add(owner);
                for (int i = 0; i < found && harvested < _maxTargets.Value; i++)
                {
                    Collider collider = Hits[i];
                    if (collider == null)
                    {
                        continue;
                    }

                    if (bush != null)
                    {
                        Pickable other = collider.GetComponentInParent<Pickable>();
                        // component identity, not GameObject, so two pickables on one object are still two targets
                        if (other == null || !Seen.Add(other) || (_sameType.Value && !SameType(bush, other)))
                        {
                            continue;
                        }
                        // Only a successful Interact counts toward the cap, so pickables that
                        // refuse do not use up targets.
                        if (other.Interact(__instance, false, alt))
                        {
                            harvested++;
                        }
                        continue;
                    }

                    Beehive hive = collider.GetComponentInParent<Beehive>();
                    // Hives with honey level 0 are skipped before Interact is called, so they
                    // never count toward the cap.
                    if (hive != null && Seen.Add(hive) && HoneyLevel(hive) > 0 && hive.Interact(__instance, false, alt))
                    {
                        harvested++;
                    }
                }
                // Emptied again so the set holds no references between harvests.
                Seen.Clear();
            }
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
        private static class PickableHintPatch
        {
            private static void Postfix(Pickable __instance, ref string __result)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // The picked state comes from the synced ZDO, and already-picked plants get no
                // hint. A missing or invalid view counts as not picked.
                bool picked = view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_picked);
                if (On(_harvest) && _hints.Value && !picked && !string.IsNullOrEmpty(__result))
                {
                    __result = __result + Hint("Harvest all around", "Собрать всё вокруг");
                }
            }
        }

        [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
        private static class BeehiveHintPatch
        {
            private static void Postfix(ref string __result)
            {
                // The beehive hint is shown regardless of honey level, unlike the harvest loop,
                // which skips empty hives.
                if (On(_beehives) && _hints.Value && !string.IsNullOrEmpty(__result))
                {
                    __result = __result + Hint("Collect from all around", "Собрать со всех вокруг");
                }
            }
        }
    }
}

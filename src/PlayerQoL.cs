/*
 * Adjusts several player and world behaviours through Harmony patches, each guarded by its own
 * config entry and disabled together when Shared.Replaced reports another mod covering them. Carry
 * weight, pickup range and the Megingjord bonus are written into players at Awake and re-applied
 * whenever their settings change. Food strength is held by a transpiler on UpdateFood, hand items
 * stay out while swimming, a key deletes the dragged item, startup intros are suppressed, and
 * dropped items can get a Floating component copied from the wood prefab.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Player and base conveniences: food that keeps its full strength, carry
    /// weight and pickup range, equipment kept in hand while swimming, a key
    /// that deletes the dragged item, a startup without intro, and dropped
    /// items that float.
    /// </summary>
    internal static class PlayerQoL
    {
        /// <summary>
        /// Status effect name, hashed with GetStableHashCode to find the Megingjord effect in
        /// ObjectDB and on the local player.
        /// </summary>
        private const string MegingjordEffect = "BeltStrength";
        private const float VanillaCarryWeight = 300f;
        private const float VanillaMegingjord = 150f;
        private const float VanillaPickupRange = 2f;

        private static bool _replaced;
        private static ConfigEntry<bool> _noFoodDecay;
        private static ConfigEntry<float> _carryWeight;
        private static ConfigEntry<float> _megingjord;
        private static ConfigEntry<float> _pickupRange;
        private static ConfigEntry<bool> _keepWhileSwimming;
        private static ConfigEntry<KeyCode> _deleteKey;
        private static ConfigEntry<bool> _skipIntro;
        private static ConfigEntry<bool> _floatingItems;
        private static Floating _floatTemplate;

        /// <summary>
        /// True only when this set of features is not handed to another mod and the entry is bound
        /// and enabled.
        /// </summary>
        private static bool On(ConfigEntry<bool> entry) => !_replaced && entry != null && entry.Value;

        internal static void Bind(ConfigFile config)
        {
            _replaced = Shared.Replaced("com.example.qolmod", "player and base conveniences");
            _noFoodDecay = ConfigCategories.BindConfig<bool>(config, "Food", "NoDegradation", true,
                "EN: When true, food gives its full health, stamina and eitr until it runs out. Vanilla lowers them as the food " +
                "wears off. RU: Если true, еда даёт полное здоровье, выносливость и эйтр, пока не закончится. В ванили они падают " +
                "по мере того, как еда выветривается.",
                true, 7, null, null, null);
            _carryWeight = ConfigCategories.BindConfig<float>(config, "Player", "CarryWeight", 500f,
                "EN: Base carry weight. Vanilla is 300. RU: Базовый переносимый вес. Ваниль 300.",
                true, 1, new AcceptableValueRange<float>(1f, 10000f), null, null);
            _megingjord = ConfigCategories.BindConfig<float>(config, "Player", "MegingjordBonus", 500f,
                "EN: Carry weight added by Megingjord. Vanilla is 150. RU: Сколько веса добавляет Мегингьорд. Ваниль 150.",
                true, 2, new AcceptableValueRange<float>(0f, 10000f), null, null);
            _pickupRange = ConfigCategories.BindConfig<float>(config, "Player", "AutoPickupRange", 3f,
                "EN: Radius in meters in which items are picked up automatically. Vanilla is 2. RU: Радиус автоподбора предметов в метрах. Ваниль 2.",
                true, 3, new AcceptableValueRange<float>(0f, 50f), null, null);
            _keepWhileSwimming = ConfigCategories.BindConfig<bool>(config, "Player", "KeepEquipmentWhileSwimming", true,
                "EN: When true, weapons, shields, tools and torches stay in hand while swimming. Vanilla puts them away. " +
                "RU: Если true, оружие, щиты, инструменты и факелы остаются в руках при плавании. В ванили они убираются.",
                true, 4, null, null, null);
            _deleteKey = ConfigCategories.BindConfig<KeyCode>(config, "Player", "DeleteItemKey", KeyCode.Delete,
                "EN: While an item is picked up with the mouse in the inventory, this key destroys it for good. Equipped items are " +
                "never destroyed. None turns it off. Your own setting, not the server's. RU: Пока предмет взят мышью в инвентаре, эта " +
                "клавиша уничтожает его навсегда. Надетые предметы не уничтожаются. None выключает. Личная настройка, не с сервера.",
                false, 5, null, null, null);
            _skipIntro = ConfigCategories.BindConfig<bool>(config, "Player", "SkipStartupIntro", true,
                "EN: When true, the game starts without the developer logos, the opening cinematic and the first main menu " +
                "animation. Your own setting. RU: Если true, игра запускается без логотипов разработчиков, вступительного ролика и " +
                "первой анимации главного меню. Личная настройка.",
                false, 6, null, null, null);
            _floatingItems = ConfigCategories.BindConfig<bool>(config, "DroppedItems", "FloatOnWater", false,
                "EN: When true, every dropped item floats on water like wood instead of sinking. " +
                "RU: Если true, любой брошенный предмет плавает на воде, как дерево, а не тонет.",
                true, 3, null, null, null);
            // Carry and pickup values are pushed to live players as soon as any of these settings
            // changes, not only when a player next wakes.
            _carryWeight.SettingChanged += (_, __) => ApplyCarry();
            _megingjord.SettingChanged += (_, __) => ApplyCarry();
            _pickupRange.SettingChanged += (_, __) => ApplyCarry();
        }

        // --- carrying -------------------------------------------------------

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            private static void Postfix(Player __instance)
            {
                if (!_replaced && _carryWeight != null)
                    ApplyToPlayer(__instance);
            }
        }

        internal static void ApplyCarry()
        {
            if (_replaced || _carryWeight == null)
                return;
            // Updates every player in the list, then the Megingjord template in ObjectDB for
            // effects applied later, then the copy already active on the local player, which holds
            // its own value.
            List<Player> players = Player.GetAllPlayers();
            if (players != null)
            {
                foreach (Player player in players)
                    ApplyToPlayer(player);
            }
            int hash = MegingjordEffect.GetStableHashCode();
            if (ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(hash) is SE_Stats effect)
                effect.m_addMaxCarryWeight = _megingjord.Value;
            if (Player.m_localPlayer != null &&
                Player.m_localPlayer.GetSEMan().GetStatusEffect(hash) is SE_Stats mine)
                mine.m_addMaxCarryWeight = _megingjord.Value;
        }

        private static void ApplyToPlayer(Player player)
        {
            if (player == null)
                return;
            // Overwrites the base values outright; the vanilla figures are not kept, so turning
            // this set of features off later does not restore them.
            player.m_maxCarryWeight = _carryWeight.Value;
            player.m_autoPickupRange = _pickupRange.Value;
        }

        // --- food none-degradation ------------------------------------------

        public static float FoodStrength(float vanilla) => On(_noFoodDecay) ? 1f : vanilla;

        /// <summary>
        /// The first Mathf.Pow factor in UpdateFood is passed through
        /// FoodStrength, which holds it at full strength while the option is on.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class FoodDecayPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo pow = AccessTools.Method(typeof(Mathf), nameof(Mathf.Pow), new[] { typeof(float), typeof(float) });
                MethodInfo replacement = AccessTools.Method(typeof(PlayerQoL), nameof(FoodStrength));
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                // Only the first call to Mathf.Pow(float, float) is wrapped: the inserted call
                // consumes its result from the stack and pushes FoodStrength's return value in its
                // place.
                for (int i = 0; i < code.Count; i++)
                {
                    if (!code[i].Calls(pow))
                        continue;
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Call, replacement));
                    return code;
                }
                // If no Pow call is found, the method is left unchanged and a warning is logged,
                // so food wears off as usual.
                Shared.Log.LogWarning("QUAVETO: UpdateFood layout changed; food still wears off.");
                return code;
            }
        }

        // --- holding equipment while swimming -------------------------------

        [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
        private static class SwimHidePatch
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // Skips the original only while swimming and not on the ground, reporting false so
                // the items stay in hand; on land, or with the option off, the original runs.
                if (On(_keepWhileSwimming) && __instance is Player player && player.IsSwimming() && !player.IsOnGround())
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        // --- deleting items --------------------------------------------------

        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDragItem =
            Shared.BindMethod<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));

        /// <summary>
        /// Private SceneLoader flag that LogoPatch clears before Start and Update read it.
        /// </summary>
        private static readonly AccessTools.FieldRef<SceneLoader, bool> ShowLogos =
            Shared.FieldRef<SceneLoader, bool>("_showLogos");

        [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
        private static class DeleteItemPatch
        {
            private static void Postfix(InventoryGui __instance, ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory, int ___m_dragAmount)
            {
                if (_replaced || _deleteKey == null || _deleteKey.Value == KeyCode.None ||
                    ___m_dragItem == null || ___m_dragInventory == null || SetupDragItem == null ||
                    !ZInput.GetKeyDown(_deleteKey.Value, false))
                    return;
                Player player = Player.m_localPlayer;
                // Equipped items are never deleted, and the item must still be in the drag
                // inventory, so a stale drag reference does nothing.
                if (player == null || player.IsItemEquiped(___m_dragItem) || !___m_dragInventory.ContainsItem(___m_dragItem))
                    return;
                // A partial drag deletes only the dragged amount; a full or zero amount removes
                // the whole stack.
                if (___m_dragAmount > 0 && ___m_dragAmount < ___m_dragItem.m_stack)
                    ___m_dragInventory.RemoveItem(___m_dragItem, ___m_dragAmount);
                else
                    ___m_dragInventory.RemoveItem(___m_dragItem);
                // Clears the drag state so the cursor no longer carries the deleted item.
                SetupDragItem(__instance, null, null, 0);
            }
        }

        // --- startup ---------------------------------------------------------

        /// <summary>
        /// SceneLoader's Start and Update read the private logo flag, so it is
        /// cleared before either runs.
        /// </summary>
        [HarmonyPatch]
        private static class LogoPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(SceneLoader), "Start");
                yield return AccessTools.Method(typeof(SceneLoader), "Update");
            }

            private static void Prefix(SceneLoader __instance)
            {
                // Written only while the flag is still true, so later Update calls leave it as it
                // is.
                if (ShowLogos != null && On(_skipIntro) && ShowLogos(__instance))
                    ShowLogos(__instance) = false;
            }
        }

        [HarmonyPatch(typeof(CinematicsManager), "Awake")]
        private static class IntroCinematicPatch
        {
            private static void Postfix(CinematicsManager __instance)
            {
                if (On(_skipIntro))
                    __instance.m_introOnStartup = false;
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class MenuIntroPatch
        {
            private static void Postfix(FejdStartup __instance)
            {
                // Starts the main menu animator as if this were not the first startup.
                if (On(_skipIntro) && __instance.m_menuAnimator != null)
                    __instance.m_menuAnimator.SetBool("FirstStartup", false);
            }
        }

        // --- floating dropped items -------------------------------------------

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class FloatingItemPatch
        {
            private static void Postfix(ItemDrop __instance)
            {
                // Items that already float are left alone, so nothing is added twice.
                if (!On(_floatingItems) || __instance.GetComponent<Floating>() != null)
                    return;
                if (_floatTemplate == null)
                {
                    // The Floating settings are copied from the wood item prefab once and cached.
                    // If it cannot be found, for example before ObjectDB exists, the item is left
                    // without floating and the lookup is tried again on the next drop.
                    GameObject wood = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Wood") : null;
                    _floatTemplate = wood != null ? wood.GetComponent<Floating>() : null;
                    if (_floatTemplate == null)
                        return;
                }
                Floating floating = __instance.gameObject.AddComponent<Floating>();
                floating.m_waterLevelOffset = _floatTemplate.m_waterLevelOffset;
                floating.m_force = _floatTemplate.m_force;
                floating.m_forceDistance = _floatTemplate.m_forceDistance;
                floating.m_balanceForceFraction = _floatTemplate.m_balanceForceFraction;
            }
        }
    }
}

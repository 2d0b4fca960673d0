/*
 * Changes building wear, hammer repair, crafting stations, fires, windmills and vehicle removal in
 * the game through Harmony patches and reflected private members. Bind must run first, because
 * until then every config entry is null; On and the explicit null checks keep early patch calls
 * from failing. The shared flag _replaced is read by each feature, directly or through On or
 * ApplyStationRange, and when it is true they leave the game's behaviour in place. Build range and
 * vehicle removal are pushed onto existing objects by Apply and by setting-change handlers. The
 * other settings are read each time a patched method runs, except the fire settings, which are
 * read once when each fire wakes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

internal static class BaseQoL
{
    /// <summary>
    /// Set once in Bind from Shared.Replaced; when true, no feature here changes game state.
    /// </summary>
    private static bool _replaced;
    /// <summary>
    /// Reflected accessors for the rain flag and the underwater test; WetForWear checks both for
    /// null and falls back to IsWet if either is missing.
    /// </summary>
    private static readonly AccessTools.FieldRef<WearNTear, bool> RainWet = Shared.FieldRef<WearNTear, bool>("m_rainWet");
    private static readonly Func<WearNTear, bool> UnderWater = Shared.BindMethod<Func<WearNTear, bool>>(AccessTools.Method(typeof(WearNTear), "IsUnderWater"));
    /// <summary>
    /// Reused buffer for area repair, cleared before filling and again after the loop so it keeps
    /// no pieces between swings.
    /// </summary>
    private static readonly List<Piece> RepairPieces = new();
    /// <summary>
    /// Read in area repair to mirror the game's free-build mode when deciding whether a station
    /// must be in range.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, bool> NoPlacementCost = Shared.FieldRef<Player, bool>("m_noPlacementCost");

    // The crafting station registry, private static in CraftingStation; null if the game moved it.
    private static readonly AccessTools.FieldRef<List<CraftingStation>> AllStations = TryStaticRef<List<CraftingStation>>(typeof(CraftingStation), "m_allStations");
    /// <summary>
    /// Bound InventoryGui methods used by auto repair; if either is null, auto repair does nothing.
    /// </summary>
    private static readonly Func<InventoryGui, bool> HaveRepairable = Shared.BindMethod<Func<InventoryGui, bool>>(AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems"));
    private static readonly Action<InventoryGui> RepairOne = Shared.BindMethod<Action<InventoryGui>>(AccessTools.Method(typeof(InventoryGui), "RepairOneItem"));
    /// <summary>
    /// Original m_canBeRemoved per prefab name, recorded the first time that name is seen, so
    /// turning a vehicle setting off restores the original value rather than forcing false.
    /// </summary>
    private static readonly Dictionary<string, bool> VanillaRemovable = new();

    /// <summary>
    /// Only BuildRange and the two vehicle switches get change handlers, because their values are
    /// copied into objects; the other entries are read when a patched method runs.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        _replaced = Shared.Replaced("com.quadadex.lannotor", "player and base conveniences");
        _noRainWear = config.BindConfig("Building", "NoRainDamage", true, "EN: When true, rain no longer damages building pieces without a roof. They still look wet and are harder to set on fire, as in vanilla. RU: Если true, дождь больше не портит постройки без крыши. Они по-прежнему выглядят мокрыми и хуже горят, как в ванили.", order: 1);
        _noWaterWear = config.BindConfig("Building", "NoWaterDamage", true, "EN: When true, building pieces standing in water no longer take damage. RU: Если true, постройки, стоящие в воде, больше не получают урон.", order: 2);
        _areaRepair = config.BindConfig("Building", "AreaRepair", true, "EN: When true, repairing a piece with the hammer also repairs every damaged piece around it that you may repair, for one swing. One summary line instead of a message per piece. RU: Если true, ремонт постройки молотом чинит и все повреждённые постройки вокруг, которые вам можно чинить, за один удар. Одна итоговая строка вместо сообщения на каждую постройку.", order: 3);
        _areaRepairRadius = config.BindConfig("Building", "AreaRepairRadius", 10f, "EN: Radius of area repair in meters around the piece you hit. RU: Радиус ремонта по области в метрах вокруг постройки, по которой вы ударили.", order: 4, acceptableValues: new AcceptableValueRange<float>(1f, 50f));
        _buildRange = config.BindConfig("CraftingStations", "BuildRange", 50f, "EN: Building radius of every crafting station in meters; station extensions add their bonus on top. The player base (no enemy spawns, building protection) follows it unless PlayerBaseRange is set. Vanilla is 20 for the workbench. 0 keeps vanilla. RU: Радиус строительства у всех станций крафта в метрах; улучшения станции добавляют свой бонус сверху. Зона базы (враги не появляются, постройки под защитой) следует за ним, если не задан PlayerBaseRange. Ваниль 20 у верстака. 0 — ваниль.", order: 1, acceptableValues: new AcceptableValueRange<float>(0f, 200f));
        _baseRange = config.BindConfig("CraftingStations", "PlayerBaseRange", 0f, "EN: Player base radius of crafting stations in meters, if it should differ from BuildRange. 0 means the same as the building radius, as in vanilla. RU: Радиус зоны базы у станций в метрах, если он должен отличаться от BuildRange. 0 — такой же, как радиус строительства, как в ванили.", order: 2, acceptableValues: new AcceptableValueRange<float>(0f, 200f));
        _noRoof = config.BindConfig("CraftingStations", "NoRoofRequirement", true, "EN: When true, crafting stations work without a roof and in the open. RU: Если true, станции крафта работают без крыши и под открытым небом.", order: 3);
        _autoRepair = config.BindConfig("CraftingStations", "AutoRepair", true, "EN: When true, opening a crafting station repairs everything it can repair in your inventory and equipment at once. RU: Если true, при открытии станции крафта сразу чинится всё, что она может починить, в инвентаре и на персонаже.", order: 4);
        _noFuel = config.BindConfig("Fires", "NoFuel", true, "EN: When true, campfires, hearths, braziers and torches burn without fuel, and a fire that went out lights again. Applies to fires loaded after the change. RU: Если true, костры, очаги, жаровни и факелы горят без топлива, а погасший огонь снова зажигается. Действует на огни, загруженные после изменения.", order: 1);
        _toggleFires = config.BindConfig("Fires", "Toggleable", true, "EN: When true, every fire can be switched on and off with the Use key. Applies to fires loaded after the change. RU: Если true, любой огонь можно включать и выключать клавишей использования. Действует на огни, загруженные после изменения.", order: 2);
        _windmillNoWind = config.BindConfig("Windmill", "IgnoreWind", true, "EN: When true, windmills always run at full power, whatever the wind and cover. RU: Если true, ветряные мельницы всегда работают на полную мощность, независимо от ветра и укрытия.", order: 1);
        _removeCarts = config.BindConfig("Vehicles", "DeconstructCarts", true, "EN: When true, carts can be taken apart with the hammer like building pieces, returning their materials. RU: Если true, телеги можно разобрать молотом, как постройку, с возвратом материалов.", order: 1);
        _removeShips = config.BindConfig("Vehicles", "DeconstructShips", true, "EN: When true, ships can be taken apart with the hammer, returning their materials. Cargo drops on the ground. RU: Если true, корабли можно разобрать молотом с возвратом материалов. Груз выпадает на землю.", order: 2);
        _buildRange.SettingChanged += (_, _) => ApplyStationRanges();
        _removeCarts.SettingChanged += (_, _) => ApplyVehicles();
        _removeShips.SettingChanged += (_, _) => ApplyVehicles();
    }

    /// <summary>
    /// Pushes range and vehicle settings onto objects that already exist; both callees return early
    /// when the registry or scene is not available.
    /// </summary>
    internal static void Apply()
    {
        ApplyStationRanges();
        ApplyVehicles();
    }

    /// <summary>
    /// Stands in for every IsWet call inside UpdateWear, so only wear sees the reduced wetness,
    /// while other IsWet callers still get the game's answer. Example: NoRainDamage on and
    /// NoWaterDamage off, with a piece both rain-wet and underwater: the rain branch is skipped and
    /// UnderWater returns true, so wear still applies. With both switches on, the result is always
    /// false.
    /// </summary>
    public static bool WetForWear(WearNTear wear)
    {
        // A replacing mod owns the wear rules; the state stays the game's truth.
        if (_replaced || RainWet == null || UnderWater == null || (!_noRainWear.Value && !_noWaterWear.Value))
        {
            return wear.IsWet();
        }
        if (!_noRainWear.Value && RainWet(wear))
        {
            return true;
        }
        return !_noWaterWear.Value && UnderWater(wear);
    }

    private static ConfigEntry<bool> _noRainWear = null!;
    private static ConfigEntry<bool> _noWaterWear = null!;
    private static ConfigEntry<bool> _areaRepair = null!;
    private static ConfigEntry<float> _areaRepairRadius = null!;
    private static ConfigEntry<float> _buildRange = null!;
    private static ConfigEntry<float> _baseRange = null!;
    private static ConfigEntry<bool> _noRoof = null!;
    private static ConfigEntry<bool> _autoRepair = null!;
    private static ConfigEntry<bool> _noFuel = null!;
    private static ConfigEntry<bool> _toggleFires = null!;
    private static ConfigEntry<bool> _windmillNoWind = null!;
    private static ConfigEntry<bool> _removeCarts = null!;
    private static ConfigEntry<bool> _removeShips = null!;

    /// <summary>
    /// The null check lets patches that run before Bind behave as if the feature were off.
    /// </summary>
    private static bool On(ConfigEntry<bool> entry) => !_replaced && entry != null && entry.Value;

    /// <summary>
    /// Returns null instead of throwing, so a missing field only disables station range updates and
    /// logs a warning.
    /// </summary>
    private static AccessTools.FieldRef<T> TryStaticRef<T>(Type type, string name)
    {
        try
        {
            return AccessTools.StaticFieldRefAccess<T>(AccessTools.Field(type, name));
        }
        catch (Exception ex)
        {
            Shared.Log.LogWarning("QUAVETO: cannot bind field " + type.Name + "." + name + ": " + ex.Message);
            return null;
        }
    }

    // The vanilla build range of one station, from its own prefab.
    private static float VanillaBuildRange(CraftingStation station)
    {
        // Looks up the registered prefab by the instance's prefab name. When no scene or prefab is
        // found, the station's current value is returned unchanged.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(station.gameObject)) : null;
        CraftingStation vanilla = prefab != null ? prefab.GetComponentInChildren<CraftingStation>(true) : null;
        return vanilla != null ? vanilla.m_rangeBuild : station.m_rangeBuild;
    }

    /// <summary>
    /// BuildRange 0 means the prefab's value. For example, 50 sets every station to 50, while 0
    /// puts each station back to whatever its own prefab holds.
    /// </summary>
    private static void ApplyStationRange(CraftingStation station)
    {
        if (station == null || _replaced || _buildRange == null)
        {
            return;
        }
        station.m_rangeBuild = _buildRange.Value > 0f ? _buildRange.Value : VanillaBuildRange(station);
    }

    /// <summary>
    /// Does nothing when the registry field could not be bound or holds null.
    /// </summary>
    private static void ApplyStationRanges()
    {
        List<CraftingStation> all = AllStations != null ? AllStations() : null;
        if (all == null)
        {
            return;
        }
        foreach (CraftingStation station in all)
        {
            ApplyStationRange(station);
        }
    }

    // The switch for one vehicle; null leaves the piece untouched.
    private static bool? VehicleSetting(GameObject go)
    {
        if (go.GetComponent<Ship>() != null)
        {
            return On(_removeShips);
        }
        if (go.GetComponent<global::Vagon>() != null)
        {
            return On(_removeCarts);
        }
        return null;
    }

    /// <summary>
    /// The result is the original flag OR the switch. For example, original false with the switch
    /// on gives true, and turning it off again gives false. An original true always stays true.
    /// </summary>
    private static void ApplyVehicle(Piece piece, string name)
    {
        bool? setting = VehicleSetting(piece.gameObject);
        if (setting == null)
        {
            return;
        }
        // The game asks the piece itself which means a hammer can do this, and the hover text follows.
        if (!VanillaRemovable.TryGetValue(name, out bool vanilla))
        {
            vanilla = piece.m_canBeRemoved;
            VanillaRemovable[name] = vanilla;
        }
        piece.m_canBeRemoved = vanilla || setting.Value;
    }

    /// <summary>
    /// The _removeCarts null check means Bind has not run yet. Prefabs are updated for future
    /// spawns, then ships and carts already in the world are updated through ApplyLoaded.
    /// </summary>
    internal static void ApplyVehicles()
    {
        if (ZNetScene.instance == null || _removeCarts == null)
        {
            return;
        }
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null)
            {
                ApplyVehicle(piece, prefab.name);
            }
        }
        foreach (Ship ship in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
        {
            ApplyLoaded(ship);
        }
        foreach (global::Vagon cart in UnityEngine.Object.FindObjectsByType<global::Vagon>(FindObjectsSortMode.None))
        {
            ApplyLoaded(cart);
        }
    }

    // Instances made before a change keep their own copy of the flag.
    private static void ApplyLoaded(Component vehicle)
    {
        Piece piece = vehicle.GetComponent<Piece>();
        if (piece != null)
        {
            // Uses the prefab name so the instance shares the prefab's cache entry and its
            // original flag.
            ApplyVehicle(piece, Utils.GetPrefabName(piece.gameObject));
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    private static class WearPatch
    {
        /// <summary>
        /// Each call to IsWet becomes a static call to WetForWear. The opcode is set to Call
        /// because WetForWear is static: the WearNTear already on the stack becomes its argument.
        /// If no call is found, the game's wear is left unchanged and a warning is logged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo isWet = AccessTools.Method(typeof(WearNTear), nameof(WearNTear.IsWet));
            MethodInfo hook = AccessTools.Method(typeof(BaseQoL), nameof(WetForWear));
            List<CodeInstruction> code = new(instructions);
            int replaced = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.Calls(isWet))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = hook;
                    replaced++;
                }
            }
            if (replaced == 0)
            {
                Shared.Log.LogWarning("QUAVETO: WearNTear.UpdateWear layout changed; rain and water still damage buildings.");
            }
            return code;
        }
    }

    [HarmonyPatch(typeof(Player), "Repair")]
    private static class AreaRepairPatch
    {
        /// <summary>
        /// Runs after the game's own repair of the hovered piece, only for the local player in
        /// build mode. The hovered piece is skipped in the loop because the game has already
        /// handled it.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (!On(_areaRepair) || __instance != Player.m_localPlayer || !__instance.InPlaceMode())
            {
                return;
            }
            Piece hovered = __instance.GetHoveringPiece();
            // The hovered piece must pass the area access check, or no neighbour is repaired
            // either.
            if (hovered == null || !PrivateArea.CheckAccess(hovered.transform.position))
            {
                return;
            }
            // The per-player flag and the NoBuildCost global key both lift the station-in-range
            // requirement below.
            bool free = NoPlacementCost != null && NoPlacementCost(__instance);
            bool global = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
            Vector3 placer = __instance.transform.position;
            int repaired = 0;
            RepairPieces.Clear();
            // The radius is measured from the hovered piece, not from the player, while the
            // station range test below uses the player's position.
            Piece.GetAllPiecesInRadius(hovered.transform.position, _areaRepairRadius.Value, RepairPieces);
            foreach (Piece piece in RepairPieces)
            {
                if (piece == null || piece == hovered)
                {
                    continue;
                }
                // Same standing tests the game repair uses, so no material is wasted on a piece it refuses.
                if (!free && !global && piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, placer))
                {
                    continue;
                }
                WearNTear wear = piece.GetComponent<WearNTear>();
                if (wear == null || !PrivateArea.CheckAccess(piece.transform.position))
                {
                    continue;
                }
                // Only pieces whose WearNTear.Repair returns true are counted, so undamaged pieces
                // do not inflate the summary.
                if (wear.Repair())
                {
                    repaired++;
                }
            }
            RepairPieces.Clear();
            if (repaired > 0)
            {
                // One summary line in Russian or English, shown only when at least one neighbour
                // was repaired.
                __instance.Message(MessageHud.MessageType.TopLeft, Shared.IsRussian() ? "Ремонт по области: отремонтировано " + repaired : "Area repair: " + repaired + " repaired");
            }
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "Start")]
    private static class StationStartPatch
    {
        /// <summary>
        /// Only positive ranges are applied at start, so with BuildRange 0 new stations keep their
        /// own value with no prefab lookup.
        /// </summary>
        private static void Postfix(CraftingStation __instance)
        {
            if (_buildRange != null && _buildRange.Value > 0f)
            {
                ApplyStationRange(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "GetExtensions")]
    private static class PlayerBasePatch
    {
        /// <summary>
        /// Reads the station's private timer and effect collider through injected fields, and acts
        /// only when the timer is exactly 0 after GetExtensions returns. Only sphere and capsule
        /// colliders get the new radius; any other collider type is left unchanged.
        /// </summary>
        private static void Postfix(float ___m_updateExtensionTimer, Collider ___m_effectAreaCollider)
        {
            if (_replaced || _baseRange == null || _baseRange.Value <= 0f || ___m_updateExtensionTimer != 0f || ___m_effectAreaCollider == null)
            {
                return;
            }
            float radius = _baseRange.Value;
            switch (___m_effectAreaCollider)
            {
                case SphereCollider sphere:
                    sphere.radius = radius;
                    break;
                case CapsuleCollider capsule:
                    capsule.radius = radius;
                    break;
            }
        }
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CheckUsable))]
    private static class NoRoofPatch
    {
        /// <summary>
        /// Saves the station's own roof flag in __state and clears it only when it was set and the
        /// feature is on, so CheckUsable sees no roof requirement.
        /// </summary>
        private static void Prefix(CraftingStation __instance, out bool __state)
        {
            __state = __instance.m_craftRequireRoof;
            if (__state && On(_noRoof))
            {
                __instance.m_craftRequireRoof = false;
            }
        }

        // Restores the station's own value, also when CheckUsable throws.
        private static void Finalizer(CraftingStation __instance, bool __state)
        {
            __instance.m_craftRequireRoof = __state;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetCraftingStation))]
    private static class AutoRepairPatch
    {
        /// <summary>
        /// Computed before the call because afterwards the current station already equals the
        /// argument. The flag is true only when the local player switches to a different, non-null
        /// station.
        /// </summary>
        private static void Prefix(Player __instance, CraftingStation station, out bool __state)
        {
            __state = station != null && __instance == Player.m_localPlayer && __instance.GetCurrentCraftingStation() != station;
        }

        private static void Postfix(bool __state)
        {
            InventoryGui gui = InventoryGui.instance;
            if (!__state || !On(_autoRepair) || gui == null || HaveRepairable == null || RepairOne == null)
            {
                return;
            }
            // Repairs one item per call while any repairable item remains, with at most 100 calls
            // per opening.
            for (int guard = 0; guard < 100 && HaveRepairable(gui); guard++)
            {
                RepairOne(gui);
            }
        }
    }

    [HarmonyPatch(typeof(Fireplace), "Awake")]
    private static class FireAwakePatch
    {
        /// <summary>
        /// Fires that already have infinite fuel are left alone. These fields are set only here, at
        /// wake, so fires loaded before a setting change keep their earlier values.
        /// </summary>
        private static void Postfix(Fireplace __instance)
        {
            if (__instance.m_infiniteFuel)
            {
                return;
            }
            if (On(_noFuel))
            {
                // With no burn rate the fire uses no fuel, and refilling is turned off because
                // there is nothing to add.
                __instance.m_secPerFuel = 0f;
                __instance.m_canRefill = false;
            }
            if (On(_toggleFires))
            {
                __instance.m_canTurnOff = true;
            }
        }
    }

    [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
    private static class FireRelightPatch
    {
        /// <summary>
        /// Only the owner of the network object writes its ZDO. Fuel below 1 is raised to 1 before
        /// UpdateFireplace reads it, so a fire that went out lights again.
        /// </summary>
        private static void Prefix(Fireplace __instance, ZNetView ___m_nview)
        {
            if (!On(_noFuel) || __instance.m_infiniteFuel || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner())
            {
                return;
            }
            ZDO data = ___m_nview.GetZDO();
            if (data.GetFloat(ZDOVars.s_fuel, 0f) < 1f)
            {
                data.Set(ZDOVars.s_fuel, 1f);
            }
        }
    }

    [HarmonyPatch(typeof(Windmill), nameof(Windmill.GetPowerOutput))]
    private static class WindmillPatch
    {
        /// <summary>
        /// Returning false skips the game's method, so the output is always 1 regardless of wind or
        /// cover.
        /// </summary>
        private static bool Prefix(ref float __result)
        {
            if (!On(_windmillNoWind))
            {
                return true;
            }
            __result = 1f;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class SceneAwakePatch
    {
        /// <summary>
        /// Reapplies vehicle switches once the scene exists, because ApplyVehicles returns early
        /// while ZNetScene.instance is null.
        /// </summary>
        private static void Postfix()
        {
            ApplyVehicles();
        }
    }
}

/*
 * Moves items between player-built chests, smelters and turrets over the network without the
 * player carrying them. Harmony postfixes on Awake register RPC handlers on each object and add
 * the objects to static lists. A Game.Start postfix clears those lists, and Prune drops destroyed
 * entries. Take pulls items out of a chest, asking the chest's owner when this peer is not the
 * owner. Fill sends items to a station, whose owner keeps what fits and hands the rest to Return,
 * back to the source chest or the sender. A non-owner forwards a request at most once, guided by a
 * hop counter, so no request loops between peers.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

internal static class Transfer
{
    /// <summary>
    /// Cached handles for one storage container, captured once in the Container Awake postfix so
    /// later lookups skip component searches.
    /// </summary>
    internal sealed class Chest
    {
        internal Container Container;
        internal ZNetView View;
        internal Transform Transform;
    }

    /// <summary>
    /// Sender and handler must use the same strings. Take and Return are registered on each
    /// container view, and Fill on each smelter and turret view. ToPlayer and Short are routed RPCs
    /// sent to one peer.
    /// </summary>
    private const string TakeRpc = "QUAVETO_Take";
    private const string ReturnRpc = "QUAVETO_Return";
    private const string FillRpc = "QUAVETO_Fill";
    private const string ToPlayerRpc = "QUAVETO_ToPlayer";
    private const string ShortRpc = "QUAVETO_Short";

    /// <summary>
    /// These lists are filled by the Awake postfixes and cleared at Game.Start. Entries can outlive
    /// their objects until Prune removes them.
    /// </summary>
    internal static readonly List<Chest> Chests = new();
    internal static readonly List<Smelter> Smelters = new();
    internal static readonly List<Turret> Turrets = new();

    /// <summary>
    /// Accessors for non-public Container members. Each may be null, and every use checks for that
    /// and skips the step.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView = Shared.FieldRef<Container, ZNetView>("m_nview");
    private static readonly System.Func<Container, long, bool> ContainerAccess = Shared.BindMethod<System.Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));
    private static readonly AccessTools.FieldRef<Container, uint> ContainerRevision = Shared.FieldRef<Container, uint>("m_lastRevision");

    /// <summary>
    /// Delegates bound to non-public Smelter and Turret methods. The wrappers below return 0 or
    /// false when a delegate is null, so a missing method reads as an empty station that refuses
    /// everything.
    /// </summary>
    private static readonly System.Func<Smelter, float> GetFuel = Shared.BindMethod<System.Func<Smelter, float>>(AccessTools.Method(typeof(Smelter), "GetFuel"));
    private static readonly System.Action<Smelter, float> SetFuel = Shared.BindMethod<System.Action<Smelter, float>>(AccessTools.Method(typeof(Smelter), "SetFuel"));
    private static readonly System.Func<Smelter, int> GetQueueSize = Shared.BindMethod<System.Func<Smelter, int>>(AccessTools.Method(typeof(Smelter), "GetQueueSize"));
    private static readonly System.Action<Smelter, string, bool> QueueOre = Shared.BindMethod<System.Action<Smelter, string, bool>>(AccessTools.Method(typeof(Smelter), "QueueOre"));
    private static readonly System.Func<Smelter, string, bool> SmelterAllows = Shared.BindMethod<System.Func<Smelter, string, bool>>(AccessTools.Method(typeof(Smelter), "IsItemAllowed", new System.Type[] { typeof(string) }));
    private static readonly System.Func<Turret, string, bool> TurretAllows = Shared.BindMethod<System.Func<Turret, string, bool>>(AccessTools.Method(typeof(Turret), "IsItemAllowed", new System.Type[] { typeof(string) }));
    private static readonly System.Action<Turret> UpdateVisualBolt = Shared.BindMethod<System.Action<Turret>>(AccessTools.Method(typeof(Turret), "UpdateVisualBolt"));

    internal static float Fuel(Smelter smelter)
    {
        return GetFuel == null ? 0f : GetFuel(smelter);
    }

    internal static int Queue(Smelter smelter)
    {
        return GetQueueSize == null ? 0 : GetQueueSize(smelter);
    }

    /// <summary>
    /// The overload is chosen by argument type. Both refuse when the check could not be bound.
    /// </summary>
    internal static bool Allows(Smelter smelter, string prefab)
    {
        return SmelterAllows != null && SmelterAllows(smelter, prefab);
    }

    internal static bool Allows(Turret turret, string prefab)
    {
        return TurretAllows != null && TurretAllows(turret, prefab);
    }

    /// <summary>
    /// A container counts as storage only if it sits under a built piece and not under a ship or an
    /// incinerator. Other containers still get the RPCs but never enter Chests.
    /// </summary>
    private static bool IsStorage(Container container)
    {
        return container.GetComponentInParent<Piece>() != null
            && container.GetComponentInParent<Ship>() == null
            && container.GetComponentInParent<Incinerator>() == null;
    }

    /// <summary>
    /// A chest counts as player-built when its ZDO holds a non-zero creator id. A missing ZDO
    /// counts as not built.
    /// </summary>
    internal static bool PlayerBuilt(Chest chest)
    {
        ZDO zdo = chest.View.GetZDO();
        return zdo != null && zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
    }

    internal static void Prune()
    {
        // Destroyed Unity objects compare equal to null, so these predicates drop entries whose
        // objects are gone. They also drop chests whose view no longer has a valid ZDO.
        Chests.RemoveAll(c => c.Container == null || c.View == null || !c.View.IsValid());
        Smelters.RemoveAll(s => s == null);
        Turrets.RemoveAll(t => t == null);
    }

    internal static bool InUse(Chest chest)
    {
        // The local open state is checked first, then the in-use flag in the shared ZDO, so a
        // chest opened on another peer also counts as in use.
        if (chest.Container.IsInUse())
        {
            return true;
        }
        ZDO zdo = chest.View.GetZDO();
        return zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    internal static bool CanUse(Chest chest, long playerId)
    {
        Container container = chest.Container;
        // Inactive or non-player-built chests are refused. Chests in use are refused too, unless
        // SharedChests.On.
        if (!container.gameObject.activeInHierarchy || !PlayerBuilt(chest) || (!SharedChests.On && InUse(chest)))
        {
            return false;
        }
        // The container's own access check runs only for a non-zero playerId and only when the
        // method could be bound.
        if (playerId != 0L && ContainerAccess != null && !ContainerAccess(container, playerId))
        {
            return false;
        }
        // The guard stone area check runs only when the container asks for it.
        return !container.m_checkGuardStone || PrivateArea.CheckAccess(chest.Transform.position, 0f, false, false);
    }

    /// <summary>
    /// Removes up to amount matching items and returns how many were counted as taken. The owner
    /// removes them directly. A non-owner sends the request to the owner and also removes the items
    /// from its local copy, so the count is right at once. If the owner turns out to have fewer, it
    /// answers with the Short RPC. Example: the chest shows 5 and amount is 8, so take is 5 and 5
    /// is returned.
    /// </summary>
    internal static int Take(Chest chest, string name, int amount, int quality)
    {
        Inventory inventory = chest.Container.GetInventory();
        int take = Mathf.Min(inventory.CountItems(name, quality, true), amount);
        if (take <= 0)
        {
            return 0;
        }
        if (chest.View.IsOwner())
        {
            inventory.RemoveItem(name, take, quality, true);
            return take;
        }
        // With no owner nobody would handle the RPC, so nothing is taken rather than removing
        // items only locally.
        if (chest.View.GetZDO().GetOwner() == 0L)
        {
            return 0;
        }
        ZPackage pkg = new();
        pkg.Write(name);
        pkg.Write(take);
        pkg.Write(quality);
        // Hop count 0 lets the receiving peer forward the request once.
        pkg.Write(0);
        chest.View.InvokeRPC(TakeRpc, pkg);
        inventory.RemoveItem(name, take, quality, true);
        return take;
    }

    /// <summary>
    /// Runs on every peer that receives the Take RPC, but only the owner changes the inventory. A
    /// non-owner forwards a first-hop request to the current owner and drops a second-hop one, so a
    /// request reaches at most two peers.
    /// </summary>
    private static void OnTake(Container container, ZNetView view, long sender, ZPackage pkg)
    {
        string name = pkg.ReadString();
        int amount = pkg.ReadInt();
        int quality = pkg.ReadInt();
        int hops = pkg.ReadInt();
        if (!view.IsValid())
        {
            return;
        }
        if (!view.IsOwner())
        {
            // Serialized requests on the same container can be answered by a stale owner; the request follows.
            if (hops == 0 && view.GetZDO().GetOwner() != 0L)
            {
                ZPackage forward = new();
                forward.Write(name);
                forward.Write(amount);
                forward.Write(quality);
                forward.Write(1);
                view.InvokeRPC(TakeRpc, forward);
            }
            return;
        }
        Inventory inventory = container.GetInventory();
        // The owner may now hold fewer items than the requester saw. Example: 5 asked and 3
        // present removes 3, and Short reports the other 2 with the container id.
        int taken = Mathf.Min(inventory.CountItems(name, quality, true), amount);
        if (taken > 0)
        {
            inventory.RemoveItem(name, taken, quality, true);
        }
        int missing = amount - taken;
        if (missing > 0)
        {
            ZPackage pkt = new();
            pkt.Write(name);
            pkt.Write(missing);
            pkt.Write(quality);
            pkt.Write(view.GetZDO().m_uid);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ShortRpc, pkt);
        }
    }

    // The shortage arrives a few frames after the craft: the score counted the item when it was still there.
    private static void OnShort(long sender, ZPackage pkg)
    {
        // Fields are read in the order OnTake wrote them: name, missing count, quality, container
        // id.
        string name = pkg.ReadString();
        int missing = pkg.ReadInt();
        int quality = pkg.ReadInt();
        ZDOID containerId = pkg.ReadZDOID();
        GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(containerId) : null;
        Container container = obj != null ? obj.GetComponentInChildren<Container>() : null;
        // When the container is loaded on this peer, its stored revision is overwritten with
        // uint.MaxValue. This is skipped when the container is not found or the field could not be
        // bound.
        if (container != null && ContainerRevision != null)
        {
            ContainerRevision(container) = uint.MaxValue;
        }
        Player local = Player.m_localPlayer;
        if (local == null)
        {
            return;
        }
        // The craft has already used the items, so the shortfall is taken from the local player's
        // inventory instead. Whatever that cannot cover is only logged.
        Inventory inventory = local.GetInventory();
        int taken = Mathf.Min(inventory.CountItems(name, quality, true), missing);
        if (taken > 0)
        {
            inventory.RemoveItem(name, taken, quality, true);
        }
        if (taken < missing)
        {
            Shared.Log.LogWarning("QUAVETO: a chest had " + (missing - taken) + " " + name + " less than expected while crafting (taken by someone else at the same moment).");
        }
    }

    /// <summary>
    /// Asks the station's owner to add count items of prefab. returnTo names the chest that gets
    /// back what does not fit, or ZDOID.None to send it to the sender. Invalid targets and
    /// non-positive counts send nothing, and this method removes items from nowhere itself.
    /// </summary>
    internal static void Fill(ZNetView target, string prefab, int count, bool cheated, ZDOID returnTo)
    {
        if (target == null || !target.IsValid() || count <= 0)
        {
            return;
        }
        ZPackage pkg = new();
        pkg.Write(prefab);
        pkg.Write(count);
        pkg.Write(cheated);
        pkg.Write(returnTo);
        pkg.Write(0);
        target.InvokeRPC(FillRpc, pkg);
    }

    /// <summary>
    /// The field order matches the writes in Fill and in the forward in OwnerOrForward, and
    /// ReadFill reads in that same order. All three must change together.
    /// </summary>
    private struct FillRequest
    {
        public string Prefab;
        public int Count;
        public bool Cheated;
        public ZDOID ReturnTo;
        public int Hops;
    }

    private static FillRequest ReadFill(ZPackage pkg)
    {
        return new FillRequest
        {
            Prefab = pkg.ReadString(),
            Count = pkg.ReadInt(),
            Cheated = pkg.ReadBool(),
            ReturnTo = pkg.ReadZDOID(),
            Hops = pkg.ReadInt()
        };
    }

    /// <summary>
    /// Returns true only on the owner. A non-owner forwards a first-hop request to the owner. If
    /// the request has already hopped, or there is no owner, the items go back through Return so
    /// they are not kept by nobody. An invalid view returns false without returning anything.
    /// </summary>
    private static bool OwnerOrForward(ZNetView view, long sender, FillRequest request, Vector3 position)
    {
        if (!view.IsValid())
        {
            return false;
        }
        if (!view.IsOwner())
        {
            if (request.Hops == 0 && view.GetZDO().GetOwner() != 0L)
            {
                ZPackage forward = new();
                forward.Write(request.Prefab);
                forward.Write(request.Count);
                forward.Write(request.Cheated);
                forward.Write(request.ReturnTo);
                forward.Write(1);
                view.InvokeRPC(FillRpc, forward);
            }
            else
            {
                Return(request.ReturnTo, sender, request.Prefab, request.Count, position);
            }
            return false;
        }
        return true;
    }

    private static void OnFillSmelter(Smelter smelter, ZNetView view, long sender, ZPackage pkg)
    {
        FillRequest request = ReadFill(pkg);
        Vector3 position = smelter.transform.position;
        if (!OwnerOrForward(view, sender, request, position))
        {
            return;
        }
        int accepted = 0;
        // When the prefab is the fuel item, fuel is tried first. Otherwise allowed items are
        // queued as ore.
        if (smelter.m_maxFuel > 0 && smelter.m_fuelItem != null && smelter.m_fuelItem.gameObject.name == request.Prefab && GetFuel != null && SetFuel != null)
        {
            float current = GetFuel(smelter);
            // This is the number of free fuel slots, floored with a small epsilon against float
            // error. Example: max 10 and current 7.5 give floor(2.501) = 2, then clamped to the
            // requested count.
            accepted = Mathf.Clamp(Mathf.FloorToInt(smelter.m_maxFuel - current + 0.001f), 0, request.Count);
            if (accepted > 0)
            {
                SetFuel(smelter, current + accepted);
                smelter.m_fuelAddedEffects.Create(position, smelter.transform.rotation, smelter.transform, 1f);
            }
        }
        else if (QueueOre != null && GetQueueSize != null && Allows(smelter, request.Prefab))
        {
            // This is the number of free queue slots. Example: max 10 ore with 7 queued accepts at
            // most 3, and a negative result clamps to 0.
            accepted = Mathf.Clamp(smelter.m_maxOre - GetQueueSize(smelter), 0, request.Count);
            for (int i = 0; i < accepted; ++i)
            {
                QueueOre(smelter, request.Prefab, request.Cheated);
            }
            if (accepted > 0)
            {
                smelter.m_oreAddedEffects.Create(position, smelter.transform.rotation);
            }
        }
        // Return ignores a count of 0, so a full accept sends nothing back.
        Return(request.ReturnTo, sender, request.Prefab, request.Count - accepted, position);
    }

    private static void OnFillTurret(Turret turret, ZNetView view, long sender, ZPackage pkg)
    {
        FillRequest request = ReadFill(pkg);
        Vector3 position = turret.transform.position;
        if (!OwnerOrForward(view, sender, request, position))
        {
            return;
        }
        int accepted = 0;
        ZDO zdo = view.GetZDO();
        int current = zdo.GetInt(ZDOVars.s_ammo, 0);
        // A turret reloads a single ammo type: the one whose type is unknown (no item left, so it can be anything) or the same one.
        if ((current <= 0 || zdo.GetString(ZDOVars.s_ammoType, "") == request.Prefab) && Allows(turret, request.Prefab))
        {
            // With no maximum the turret takes the whole request. Otherwise it takes the free
            // room: max 40 with 35 loaded accepts 5 of 20 and returns 15.
            accepted = Mathf.Clamp(turret.m_maxAmmo > 0 ? turret.m_maxAmmo - current : request.Count, 0, request.Count);
            if (accepted > 0)
            {
                // Writing count and type to the ZDO lets every peer see the new ammo state.
                zdo.Set(ZDOVars.s_ammo, current + accepted, false);
                zdo.Set(ZDOVars.s_ammoType, request.Prefab);
                turret.m_addAmmoEffect.Create(turret.m_turretBody.transform.position, turret.m_turretBody.transform.rotation);
                UpdateVisualBolt?.Invoke(turret);
            }
        }
        Return(request.ReturnTo, sender, request.Prefab, request.Count - accepted, position);
    }

    // ReturnTo is the chest the items came from; without one they go back to the sender.
    // If that chest has no owner, the items are dropped at the station.
    private static void Return(ZDOID returnTo, long sender, string prefab, int count, Vector3 fallback)
    {
        if (count <= 0)
        {
            return;
        }
        ZPackage pkg = new();
        pkg.Write(prefab);
        pkg.Write(count);
        // Hop count 0 is for OnReturn. OnToPlayer reads only prefab and count.
        pkg.Write(0);
        if (returnTo == ZDOID.None)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ToPlayerRpc, pkg);
            return;
        }
        // Routing to the chest owner's peer needs the chest's ZDO to be known on this peer.
        ZDO chestZdo = ZDOMan.instance.GetZDO(returnTo);
        if (chestZdo != null && chestZdo.GetOwner() != 0L)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(chestZdo.GetOwner(), returnTo, ReturnRpc, pkg);
            return;
        }
        Drop(prefab, count, fallback);
    }

    /// <summary>
    /// Follows the same single-forward rule as OnTake. A non-owner that cannot forward drops the
    /// items above the chest instead. The owner adds what fits and drops the rest above the chest.
    /// </summary>
    private static void OnReturn(Container container, ZNetView view, ZPackage pkg)
    {
        string prefab = pkg.ReadString();
        int count = pkg.ReadInt();
        int hops = pkg.ReadInt();
        if (!view.IsValid())
        {
            return;
        }
        if (!view.IsOwner())
        {
            if (hops == 0 && view.GetZDO().GetOwner() != 0L)
            {
                ZPackage forward = new();
                forward.Write(prefab);
                forward.Write(count);
                forward.Write(1);
                view.InvokeRPC(ReturnRpc, forward);
                return;
            }
            Drop(prefab, count, container.transform.position + Vector3.up);
            return;
        }
        int left = AddTo(container.GetInventory(), prefab, count);
        Drop(prefab, left, container.transform.position + Vector3.up);
    }

    /// <summary>
    /// Runs on the peer that asked for the fill. Whatever does not fit in the local player's
    /// inventory is dropped above the player.
    /// </summary>
    private static void OnToPlayer(long sender, ZPackage pkg)
    {
        string prefab = pkg.ReadString();
        int count = pkg.ReadInt();
        Player local = Player.m_localPlayer;
        if (local == null)
        {
            return;
        }
        int left = AddTo(local.GetInventory(), prefab, count);
        Drop(prefab, left, local.transform.position + Vector3.up);
    }

    /// <summary>
    /// Adds items in chunks of at most one stack and stops at the first chunk that does not fit. It
    /// returns how many were not added. Example: 120 with stack 50 tries 50, 50 and 20, and if the
    /// last chunk fails, 20 is returned. An unknown prefab or a null inventory returns the full
    /// count.
    /// </summary>
    internal static int AddTo(Inventory inventory, string prefab, int count)
    {
        GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
        if (drop == null || inventory == null)
        {
            return count;
        }
        int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (count > 0)
        {
            int part = Mathf.Min(count, stack);
            if (!inventory.CanAddItem(obj, part) || !inventory.AddItem(obj, part))
            {
                break;
            }
            count -= part;
        }
        return count;
    }

    /// <summary>
    /// Spawns world drops in stacks no larger than the max stack size. Each stack comes from a
    /// clone of the prefab's item data, with its drop prefab and the current world level set.
    /// Non-positive counts and unknown prefabs do nothing.
    /// </summary>
    internal static void Drop(string prefab, int count, Vector3 position)
    {
        GameObject obj = count > 0 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return;
        }
        int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (count > 0)
        {
            int part = Mathf.Min(count, stack);
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = obj;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            ItemDrop.DropItem(item, part, position, Quaternion.identity);
            count -= part;
        }
    }

    /// <summary>
    /// Every container with a view, a ZDO and an inventory gets the Take and Return handlers, but
    /// only storage containers are added to Chests.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    private static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            ZNetView view = ContainerView != null ? ContainerView(__instance) : null;
            if (view == null || view.GetZDO() == null || __instance.GetInventory() == null)
            {
                return;
            }
            // The closures capture these locals, binding each handler to its own container and
            // view.
            Container container = __instance;
            view.Register<ZPackage>(TakeRpc, delegate (long sender, ZPackage pkg) { OnTake(container, view, sender, pkg); });
            view.Register<ZPackage>(ReturnRpc, delegate (long sender, ZPackage pkg) { OnReturn(container, view, pkg); });
            if (IsStorage(__instance))
            {
                Chests.Add(new Chest { Container = __instance, View = view, Transform = __instance.transform });
            }
        }
    }

    /// <summary>
    /// Each networked smelter gets the Fill handler and joins the Smelters list.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "Awake")]
    private static class SmelterAwakePatch
    {
        private static void Postfix(Smelter __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null)
            {
                return;
            }
            Smelter smelter = __instance;
            view.Register<ZPackage>(FillRpc, delegate (long sender, ZPackage pkg) { OnFillSmelter(smelter, view, sender, pkg); });
            Smelters.Add(__instance);
        }
    }

    /// <summary>
    /// Each networked turret gets the Fill handler and joins the Turrets list.
    /// </summary>
    [HarmonyPatch(typeof(Turret), "Awake")]
    private static class TurretAwakePatch
    {
        private static void Postfix(Turret __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null)
            {
                return;
            }
            Turret turret = __instance;
            view.Register<ZPackage>(FillRpc, delegate (long sender, ZPackage pkg) { OnFillTurret(turret, view, sender, pkg); });
            Turrets.Add(__instance);
        }
    }

    /// <summary>
    /// A new session starts with empty lists, so objects from a previous world are not reused. The
    /// routed RPCs are registered only once the routing instance exists.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    private static class GameStartPatch
    {
        private static void Postfix()
        {
            Chests.Clear();
            Smelters.Clear();
            Turrets.Clear();
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.Register<ZPackage>(ToPlayerRpc, OnToPlayer);
            ZRoutedRpc.instance.Register<ZPackage>(ShortRpc, OnShort);
        }
    }
}

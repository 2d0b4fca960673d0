// Stands in for the game's ZNetView: ties a GameObject to its ZDO and delivers the object's remote calls to the handlers registered on it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    // While set, a new object gets no ZDO (a placement ghost).
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    // A new object in a running scene gets a new ZDO, under the hash of its prefab's name.
    private void Awake()
    {
        if (m_forceDisableInit || ZNetScene.instance == null || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.Type = m_type;
        m_zdo.Distant = m_distant;
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    internal void ResetZDO() => m_zdo = null;

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void SetLocalScale(Vector3 scale) => transform.localScale = scale;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    // Every peer is this machine: the call reaches this object's handler here.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) HandleRPC(ZDOMan.GetSessionID(), method, parameters);
    }

    internal void HandleRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate handler))
            ZRoutedRpc.Call(handler, sender, parameters);
    }
}

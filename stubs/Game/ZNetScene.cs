// Stands in for the game's ZNetScene: keeps the prefabs by the hash of their names and the live object of each ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private const int ActiveArea = 2;

    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        IndexPrefabs();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Empty in this stub, so no objects are made or removed for ZDOs as the player moves, unlike
    /// the game's ZNetScene, whose Update does that every frame.
    /// </summary>
    public void Update()
    {
    }

    // Prefabs added to m_prefabs later are found by their name too.
    private void IndexPrefabs()
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash)
    {
        if (!m_namedPrefabs.TryGetValue(hash, out GameObject prefab))
        {
            IndexPrefabs();
            m_namedPrefabs.TryGetValue(hash, out prefab);
        }
        return prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view != null ? view.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2i zone = ZoneSystem.GetZone(point);
        Vector2i refZone = ZoneSystem.GetZone(refPoint);
        return Mathf.Abs(zone.x - refZone.x) <= ActiveArea && Mathf.Abs(zone.y - refZone.y) <= ActiveArea;
    }
}

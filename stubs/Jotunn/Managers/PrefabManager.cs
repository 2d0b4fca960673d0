// Stands in for Jotunn.Managers.PrefabManager: makes, keeps and finds prefabs, the mod's own and the game's.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private readonly List<GameObject> _networked = new List<GameObject>();
        private GameObject _container;

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // An inactive holder, so that the prefabs made here stay asleep as prefabs do.
        internal Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("JotunnPrefabs");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        // The mod's prefabs first, then the game's ZNetScene and ObjectDB.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var prefab) && prefab != null) return prefab;
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab != null) return prefab;
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var original = GetPrefab(baseName);
            if (original == null)
            {
                Lookup.Log.LogWarning("Cannot clone " + baseName + " as " + name + ": no such prefab.");
                return null;
            }
            return CreateClonedPrefab(name, original);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (string.IsNullOrEmpty(name) || prefab == null) return null;
            if (_prefabs.TryGetValue(name, out var known) && known != null) return known;
            var clone = Object.Instantiate(prefab, Container);
            clone.name = name;
            _prefabs[name] = clone;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var known) && known != null) return known;
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            _prefabs[name] = prefab;
            return prefab;
        }

        // The prefab is found by name from now on and joins the game's ZNetScene.
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            _prefabs[prefab.name] = prefab;
            if (!_networked.Contains(prefab)) _networked.Add(prefab);
            if (HostEvents.Started) Lookup.AddToScene(prefab);
        }

        internal void Apply()
        {
            foreach (var prefab in _networked) Lookup.AddToScene(prefab);
        }

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Every known prefab: the game's ZNetScene and ObjectDB and the mod's own.
        internal IEnumerable<GameObject> All()
        {
            if (ZNetScene.instance != null) foreach (var prefab in ZNetScene.instance.m_prefabs) yield return prefab;
            if (ObjectDB.instance != null) foreach (var prefab in ObjectDB.instance.m_items) yield return prefab;
            foreach (var prefab in _prefabs.Values) yield return prefab;
        }

        public static class Cache
        {
            // The known prefabs (or their components of the type) by name; the first of a name wins.
            public static Dictionary<string, Object> GetPrefabs(Type type)
            {
                var result = new Dictionary<string, Object>(StringComparer.Ordinal);
                // Only the prefabs of ZNetScene, ObjectDB and this manager are searched in this
                // stub, unlike Jotunn, whose cache takes every loaded object of the type, so an
                // asset that no such prefab is or holds is not found here.
                foreach (var prefab in Instance.All())
                {
                    if (prefab == null || result.ContainsKey(prefab.name)) continue;
                    Object found = type.IsInstanceOfType(prefab) ? prefab : (typeof(Component).IsAssignableFrom(type) ? prefab.GetComponent(type) : null);
                    if (found != null) result[prefab.name] = found;
                }
                return result;
            }
        }
    }
}

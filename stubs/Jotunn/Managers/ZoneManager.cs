// Stands in for Jotunn.Managers.ZoneManager: keeps a mod's locations and lists them in the game's ZoneSystem.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class ZoneManager
    {
        private readonly List<CustomLocation> _locations = new List<CustomLocation>();
        private GameObject _container;
        private bool _locationsAvailable;

        public static ZoneManager Instance { get; } = new ZoneManager();

        public static event Action OnVanillaLocationsAvailable;

        // An empty, sleeping prefab to build a location in.
        public GameObject CreateLocationContainer(string name)
        {
            if (_container == null)
            {
                _container = new GameObject("JotunnLocations");
                _container.SetActive(false);
                Object.DontDestroyOnLoad(_container);
            }
            var location = new GameObject(name);
            location.transform.SetParent(_container.transform, false);
            return location;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            var name = customLocation?.Name;
            if (string.IsNullOrEmpty(name) || _locations.Exists(known => known.Name == name)) return false;
            _locations.Add(customLocation);
            if (_locationsAvailable) ApplyLocation(customLocation);
            return true;
        }

        // The game's locations are there: the mods add theirs, then all are listed.
        internal void Start()
        {
            if (ZoneSystem.instance == null) return;
            OnVanillaLocationsAvailable?.Invoke();
            _locationsAvailable = true;
            foreach (var location in _locations) ApplyLocation(location);
        }

        private static void ApplyLocation(CustomLocation location)
        {
            var zones = ZoneSystem.instance;
            if (zones == null || zones.GetLocation(location.Name) != null) return;
            // Only the name, name of the prefab, priority and exterior radius are set in this
            // stub; Jotunn also carries the config's biome, quantity and other placement settings
            // into the ZoneLocation.
            zones.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = location.Name,
                m_name = location.Name,
                m_prioritized = location.Config.Priotized,
                m_exteriorRadius = location.Config.ExteriorRadius
            });
        }
    }
}

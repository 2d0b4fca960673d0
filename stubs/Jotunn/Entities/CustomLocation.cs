// Stands in for Jotunn.Entities.CustomLocation: a location of a mod (its prefab and where it may be placed).
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomLocation
    {
        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            Config = locationConfig ?? new LocationConfig();
        }

        internal GameObject Prefab { get; }
        internal LocationConfig Config { get; }
        internal string Name => Prefab != null ? Prefab.name : null;
    }
}

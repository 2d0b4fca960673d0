// Stands in for the game's ZoneSystem: the world's zones, its locations and their placed instances (placed on a proxy as the
// player comes near), the global keys, and ground heights from the loaded heightmaps.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps each registered location instance under the zone of its position, one per zone, and places
/// it once the local player comes near; global keys sit in a case-insensitive dictionary, and every
/// height query reads the loaded heightmaps.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public string m_name = "";
        public GameObject m_prefab;
        public bool m_prioritized;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public float m_interiorRadius;
        public float m_exteriorRadius;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ZoneVegetation
    {
        public GameObject m_prefab;
    }

    public struct SectorIndex
    {
        public int Sector;
    }

    private const float ZoneSize = 64f;
    private const int SectorHalfWidth = 160;
    internal const int SectorCount = (2 * SectorHalfWidth + 1) * (2 * SectorHalfWidth + 1);

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public GameObject m_zonePrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public bool LocationsGenerated;

    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
    }

    // The scene's start sets up the list of locations, the hook that src patches.
    private void Start() => SetupLocations();

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void SetupLocations()
    {
    }

    // A registered location not yet placed is placed as its zone comes into the local player's active area: its proxy, and the
    // location with its parts on it.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null) return;
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            if (instance.m_placed || instance.m_location?.m_prefab == null || !ZNetScene.InActiveArea(instance.m_position, player.transform.position))
                continue;
            instance.m_placed = true;
            GameObject proxy = Instantiate(ZNetScene.instance.GetPrefab("LocationProxy"), instance.m_position, Quaternion.identity);
            Instantiate(instance.m_location.m_prefab, instance.m_position, Quaternion.identity, proxy.transform);
        }
    }

    private void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
    }

    public ZoneLocation GetLocation(string name) => m_locations.Find(location => location.m_prefabName == name);

    public static Vector2i GetZone(Vector3 point)
        => new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static SectorIndex SectorToIndex(int x, int y)
    {
        int width = 2 * SectorHalfWidth + 1;
        bool inside = x >= -SectorHalfWidth && x <= SectorHalfWidth && y >= -SectorHalfWidth && y <= SectorHalfWidth;
        return new SectorIndex { Sector = inside ? (y + SectorHalfWidth) * width + x + SectorHalfWidth : -1 };
    }

    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(name);
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name, out string value) => m_globalKeys.TryGetValue(name, out value);

    // A key may carry a value after a space: "name value".
    public void SetGlobalKey(string name)
    {
        int space = name.IndexOf(' ');
        if (space < 0) m_globalKeys[name] = "";
        else m_globalKeys[name.Substring(0, space)] = name.Substring(space + 1);
    }

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);

    public bool GetGroundHeight(Vector3 p, out float height) => Heightmap.GetHeight(p, out height);

    public float GetGroundHeight(Vector3 p) => Heightmap.GetHeight(p, out float height) ? height : 0f;

    /// <summary>
    /// heightMargin is ignored here and the height is the heightmap's, unlike the game's, which
    /// casts a ray down onto solid objects from heightMargin above the point.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) => Heightmap.GetHeight(p, out height);

    public bool FindFloor(Vector3 p, out float height) => Heightmap.GetHeight(p, out height);
}

// Stands in for the game's Location: a placed location's root, with its radii; finds the location around a point.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Live locations register themselves, and lookups compare XZ distance with the exterior radius;
/// checkDungeons is ignored.
/// </summary>
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public bool m_clearArea = true;
    public bool m_noBuild = true;

    private void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    public static Location GetLocation(Vector3 point, bool checkDungeons)
        => s_allLocations.Find(location => Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius);

    public static bool IsInsideLocation(Vector3 point, float distance)
        => s_allLocations.Exists(location => Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius + distance);

    public static bool IsInsideNoBuildLocation(Vector3 point)
        => s_allLocations.Exists(location => location.m_noBuild && Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius);
}

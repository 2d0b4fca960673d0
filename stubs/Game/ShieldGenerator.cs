// Stands in for the game's ShieldGenerator: a dome that covers the ground within its radius.
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    private static readonly List<ShieldGenerator> m_instances = new List<ShieldGenerator>();

    public float m_radius = 10f;

    protected virtual void Awake() => m_instances.Add(this);

    protected virtual void OnDestroy() => m_instances.Remove(this);

    public static bool IsInsideShield(Vector3 point) =>
        m_instances.Exists(shield => shield != null && Vector3.Distance(shield.transform.position, point) < shield.m_radius);
}

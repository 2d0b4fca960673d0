// Stands in for the game's EffectArea (a marked area such as a fire's heat or a player base).
using System;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { Heat = 1, Fire = 2, PlayerBase = 4, WarmCozyArea = 8 }

    public Type m_type;
    public float m_radius = 1f;

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in FindObjectsByType<EffectArea>(FindObjectsSortMode.None))
            if (area != null && (area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) <= area.m_radius + radius)
                return area;
        return null;
    }
}

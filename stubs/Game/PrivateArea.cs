// Stands in for the game's PrivateArea: a ward that closes the ground around it to everyone but its permitted players.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public GameObject m_enabledEffect;
    public GameObject m_inRangeEffect;
    public CircleProjector m_areaMarker;
    private long m_creator;
    private bool m_enabled;

    protected virtual void Awake() => m_allAreas.Add(this);

    protected virtual void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>
    /// Here flash and wardCheck are ignored and permitted players are refused, unlike in the game's
    /// PrivateArea.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
            if (area != null && area.m_enabled && area.m_creator != player
                && Vector3.Distance(area.transform.position, point) < area.m_radius + radius)
                return false;
        return true;
    }
}

// Stands in for the game's Ship: a boat with its forces and speed setting, steered through its ShipControlls.
using UnityEngine;

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public ShipControlls m_shipControlls;
    public float m_sailForceFactor = 0.1f;
    public float m_backwardForce = 50f;
    public float m_dampingForward = 0.01f;
    private ZNetView m_nview;
    private Speed m_speed;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public Speed GetSpeedSetting() => m_speed;

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
    }
}

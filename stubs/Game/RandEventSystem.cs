// Stands in for the game's RandEventSystem (the random raids on players).
using System.Collections.Generic;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();
    public float m_eventTimer;
    public RandomEvent m_randomEvent;
    public RandomEvent m_activeEvent;

    public void Awake() => instance = this;

    // The system's update, each frame.
    private void FixedUpdate() => UpdateRandomEvent(Time.fixedDeltaTime);

    public void UpdateRandomEvent(float dt) => m_eventTimer += dt;

    public List<SpawnSystem.SpawnData> GetCurrentSpawners() => m_activeEvent != null ? m_activeEvent.m_spawn : null;

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev;
        if (ev != null) ev.m_pos = pos;
    }

    public RandomEvent GetActiveEvent() => m_activeEvent;

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    // One of the enabled random events, chosen at random, begins where the local player stands.
    public void StartRandomEvent()
    {
        List<RandomEvent> enabled = m_events.FindAll(ev => ev != null && ev.m_enabled && ev.m_random);
        Player player = Player.m_localPlayer;
        if (enabled.Count == 0 || player == null) return;
        SetRandomEvent(enabled[Random.Range(0, enabled.Count)], player.transform.position);
        m_activeEvent = m_randomEvent;
    }
}

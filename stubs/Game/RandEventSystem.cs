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

    public void UpdateRandomEvent(float dt) => m_eventTimer += dt;

    public List<SpawnSystem.SpawnData> GetCurrentSpawners() => m_activeEvent != null ? m_activeEvent.m_spawn : null;

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev;
        if (ev != null) ev.m_pos = pos;
    }

    public RandomEvent GetActiveEvent() => m_activeEvent;

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    public void StartRandomEvent() => m_activeEvent = m_randomEvent;
}

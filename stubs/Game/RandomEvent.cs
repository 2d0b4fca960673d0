// Stands in for the game's RandomEvent (one kind of raid and its spawns).
using System.Collections.Generic;
using UnityEngine;

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public float m_spawnerDelay;
    public string m_startMessage = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();

    public float m_time;
    public Vector3 m_pos;
}

// Stands in for the game's SpawnArea (a nest that spawns creatures around it).
using System.Collections.Generic;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_spawnIntervalSec = 30f;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;
    public ZNetView m_nview;

    public void UpdateSpawn() { }

    public bool SpawnOne() => false;
}

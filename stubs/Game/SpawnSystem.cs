// Stands in for the game's SpawnSystem (the world's creature spawning by zone).
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 100f;
    }

    public static bool m_nospawn;

    /// <summary>
    /// This is empty, so nothing ever spawns through it.
    /// </summary>
    public void UpdateSpawnList(List<SpawnData> spawners, bool eventSpawners) { }

    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint) => spawn != null;

    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        if (critter != null && critter.m_prefab != null) Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
    }
}

// Stands in for the game's SpawnArea (a nest that spawns creatures around it): each interval, while fewer than its most of
// its creatures are near, it spawns one of them within its spawn radius.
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
    private float m_spawnTimer;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update() => UpdateSpawn();

    public void UpdateSpawn()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_prefabs.Count == 0) return;
        m_spawnTimer += Time.deltaTime;
        if (m_spawnTimer < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        int near = 0;
        foreach (Character character in Character.GetAllCharacters())
            if (Vector3.Distance(character.transform.position, transform.position) < m_nearRadius
                && m_prefabs.Exists(spawn => spawn.m_prefab != null && Utils.GetPrefabName(character.gameObject) == spawn.m_prefab.name))
                near++;
        if (near < m_maxNear) SpawnOne();
    }

    public bool SpawnOne()
    {
        GameObject prefab = m_prefabs[Random.Range(0, m_prefabs.Count)].m_prefab;
        if (prefab == null) return false;
        Vector2 offset = Random.insideUnitCircle * m_spawnRadius;
        Instantiate(prefab, transform.position + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
        return true;
    }
}

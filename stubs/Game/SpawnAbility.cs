// Stands in for the game's SpawnAbility (a weapon's attack that spawns things).
using UnityEngine;

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public float m_preSpawnDelay;
    public EffectList m_preSpawnEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();
    public bool m_commandOnSpawn;
    public bool m_setMaxInstancesFromWeaponLevel;
    public float m_projectileVelocity = 10f;
    public float m_projectileVelocityMax;
}

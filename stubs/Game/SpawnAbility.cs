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

    private Character m_owner;
    private ItemDrop.ItemData m_weapon;

    // Fired by an attack: the spawn comes after the pre-spawn delay.
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        Invoke(nameof(Spawn), m_preSpawnDelay);
    }

    // Its prefabs spawn here; a summon is commanded to follow its owner and its kind held to the weapon's level.
    private void Spawn()
    {
        int count = Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < count && m_spawnPrefab.Length > 0; i++)
        {
            GameObject spawned = Instantiate(m_spawnPrefab[Random.Range(0, m_spawnPrefab.Length)], transform.position, transform.rotation);
            Tameable tameable = spawned.GetComponent<Tameable>();
            if (tameable == null) continue;
            if (m_commandOnSpawn && m_owner is Humanoid owner) tameable.Command(owner, false);
            if (m_setMaxInstancesFromWeaponLevel && m_weapon != null) tameable.UnsummonMaxInstances(m_weapon.m_quality);
        }
        Destroy(gameObject);
    }
}

// Stands in for the game's CharacterDrop (what a creature drops when it dies).
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    // Drops its list when its character dies.
    private void Start()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    // Each drop of the list, as many as its count, put into the world where the creature fell.
    private void OnDeath()
    {
        Vector3 at = m_character.GetCenterPoint();
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
            for (int i = 0; i < drop.Value; i++) Object.Instantiate(drop.Key, at, Quaternion.identity);
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
            if (drop.m_prefab != null) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, 1));
        return list;
    }
}

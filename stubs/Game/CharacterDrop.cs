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

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
            if (drop.m_prefab != null) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, 1));
        return list;
    }
}

// Stands in for the game's creature health bars (EnemyHud): one entry for each creature shown.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public TextMeshProUGUI m_healthText;
        public RectTransform m_level2;
        public RectTransform m_level3;
    }

    public readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void UpdateHuds(Player player, float dt)
    {
    }
}

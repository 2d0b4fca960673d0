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

    /// <summary>The bar copied for each creature shown, and how near the player a creature is shown.</summary>
    public GameObject m_baseHud;
    public float m_maxShowDistance;

    public readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateHuds(player, Time.deltaTime);
    }

    // Each creature within reach of the player gets a copy of the bar, with its name and its level's mark; the bars of those gone
    // or out of reach go.
    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == player || m_huds.ContainsKey(character)
                || Vector3.Distance(character.transform.position, player.transform.position) > m_maxShowDistance) continue;
            GameObject gui = Instantiate(m_baseHud, transform);
            gui.SetActive(true);
            m_huds[character] = new HudData
            {
                m_character = character, m_gui = gui, m_name = gui.transform.Find("Name").GetComponent<TextMeshProUGUI>(),
                m_level2 = (RectTransform)gui.transform.Find("level_2"), m_level3 = (RectTransform)gui.transform.Find("level_3"),
            };
        }
        foreach (Character character in new List<Character>(m_huds.Keys))
        {
            HudData hud = m_huds[character];
            if (character == null || Vector3.Distance(character.transform.position, player.transform.position) > m_maxShowDistance)
            {
                Destroy(hud.m_gui);
                m_huds.Remove(character);
                continue;
            }
            hud.m_name.text = Localization.instance.Localize(character.GetHoverName());
            hud.m_level2.gameObject.SetActive(character.GetLevel() == 2);
            hud.m_level3.gameObject.SetActive(character.GetLevel() == 3);
        }
    }
}

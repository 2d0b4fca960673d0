// Stands in for the game's DamageText: the numbers that float up in the world after a hit or a heal.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public enum TextType { Heal, Bonus }

    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public TMP_Text m_textField;
        public float m_timer;
        public float m_duration = 1.5f;
    }

    public static DamageText instance;

    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void LateUpdate()
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance text = m_worldTexts[i];
            text.m_timer += Time.deltaTime;
            if (text.m_timer < text.m_duration) continue;
            Object.Destroy(text.m_gui);
            m_worldTexts.RemoveAt(i);
        }
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player)
    {
        AddInworldText(type, pos, 0f, text, player);
    }

    /// <summary>
    /// Ignores type, distance and mySelf, and never places or tints the text; the game colours it
    /// by type and skips hits too far away.
    /// </summary>
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        GameObject gui = new GameObject("DamageText");
        TMP_Text field = gui.AddComponent<TextMeshProUGUI>();
        field.text = text;
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_gui = gui, m_textField = field });
    }
}

// Stands in for the game's texts window (TextsDialog): its sections of text.
using System.Collections.Generic;
using UnityEngine;

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_text;
    }

    public List<TextInfo> m_texts = new List<TextInfo>();

    public void AddActiveEffects(Player player)
    {
    }
}

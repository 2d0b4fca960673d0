// Stands in for the game's HoverText: a plain object that shows a fixed text while looked at.
using UnityEngine;

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverText() => m_text;

    public string GetHoverName() => m_text;
}

// Stands in for the game's UI bar (GuiBar).
using UnityEngine;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
}

// Stands in for the game's tooltip (UITooltip): the text it shows on hover.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public string m_text;

    public void OnHoverStart(GameObject go)
    {
    }
}

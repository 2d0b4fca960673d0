// Stands in for the game's Sign: a piece that shows a line of text.
using UnityEngine;

public class Sign : MonoBehaviour, TextReceiver
{
    private string m_text = "";

    public string GetText() => m_text;

    public void SetText(string text) => m_text = text;
}

// Stands in for the game's text entry box (TextInput): which object asked for a text, on what topic.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    /// <summary>The object the box edits the text of, while the box is open.</summary>
    public TextReceiver m_receiver;
    public string m_topic;
    public int m_charLimit;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        m_receiver = receiver;
        m_topic = topic;
        m_charLimit = charLimit;
    }
}

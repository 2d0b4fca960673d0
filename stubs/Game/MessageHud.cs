// Stands in for the game's on-screen messages (MessageHud): each message is kept and printed as a line.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    /// <summary>The messages shown, oldest first.</summary>
    public readonly List<KeyValuePair<MessageType, string>> m_messages = new List<KeyValuePair<MessageType, string>>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(new KeyValuePair<MessageType, string>(type, text));
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        System.Console.WriteLine(amount != 0 ? shown + " x" + amount : shown);
    }
}

// Stands in for the game's input layer (ZInput): keys from Unity's Input, named buttons held as a set.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    /// <summary>The named buttons held down now.</summary>
    public static readonly HashSet<string> m_heldButtons = new HashSet<string>();

    /// <summary>Whether a gamepad is in use.</summary>
    public static bool m_gamepadActive;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetButton(string name) => m_heldButtons.Contains(name);

    public static bool IsGamepadActive() => m_gamepadActive;
}

// Stands in for the game's pause menu (Menu).
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    /// <summary>Whether the menu is open.</summary>
    public bool m_open;

    public static bool IsVisible() => instance != null && instance.m_open;

    public void Awake()
    {
        instance = this;
    }

    // Escape opens the menu, or closes it when open.
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_open = !m_open;
    }
}

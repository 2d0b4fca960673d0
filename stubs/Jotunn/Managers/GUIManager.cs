// Stands in for Jotunn.Managers.GUIManager: the canvas mods put their windows on, and the switch that keeps the game's input from them.
using UnityEngine;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GameObject CustomGUIFront { get; private set; }

        internal static bool InputBlocked { get; private set; }

        public static void BlockInput(bool state)
        {
            InputBlocked = state;
        }

        // Made when the scene starts.
        internal static void Start()
        {
            if (CustomGUIFront != null) return;
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
            Object.DontDestroyOnLoad(CustomGUIFront);
        }
    }
}

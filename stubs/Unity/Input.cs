// Stands in for UnityEngine.Input: no device; the host (or a test) presses a key and lets go of it.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        // The keys held now, with the frame each went down in.
        static readonly Dictionary<KeyCode, int> Held = new Dictionary<KeyCode, int>();

        public static bool GetKey(KeyCode key) => Held.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => Held.TryGetValue(key, out int frame) && frame == Time.frameCount;

        // The key goes down with the next frame and stays held until it is let go.
        public static void Press(KeyCode key) => Held[key] = Time.frameCount + 1;
        public static void Release(KeyCode key) => Held.Remove(key);
    }
}

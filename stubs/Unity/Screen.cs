// Stands in for UnityEngine.Screen: there is no screen, so its size is 0 by 0.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 0;
        public static int height => 0;
    }
}

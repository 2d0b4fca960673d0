// Stands in for UnityEngine.Time: the clock that Engine.Step advances.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)(System.DateTime.UtcNow - Start).TotalSeconds;
        /// <summary>
        /// Counts from this class's first use, not app start.
        /// </summary>
        static readonly System.DateTime Start = System.DateTime.UtcNow;
    }
}

// Stands in for the game's ZLog: writes log lines to the console.
public static class ZLog
{
    public static void Log(object o) => UnityEngine.Debug.Log(o);
    public static void LogWarning(object o) => UnityEngine.Debug.LogWarning(o);
}

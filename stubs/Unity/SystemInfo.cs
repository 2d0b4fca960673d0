// Stands in for UnityEngine.SystemInfo: there is no graphics device here.
namespace UnityEngine
{
    public static class SystemInfo { public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null; }
}

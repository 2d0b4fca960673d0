// Stands in for UnityEngine.SystemInfo: the renderer names a graphics device (see Texture, RenderTexture and GL).
namespace UnityEngine
{
    public static class SystemInfo { public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.OpenGLCore; }
}

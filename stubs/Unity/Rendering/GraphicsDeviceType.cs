// Stands in for UnityEngine.Rendering.GraphicsDeviceType: the kind of graphics device.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore }
}

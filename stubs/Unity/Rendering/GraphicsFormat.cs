// Stands in for UnityEngine.Experimental.Rendering.GraphicsFormat: the layout of raw pixel data.
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm }
}

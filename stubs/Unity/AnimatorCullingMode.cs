// Stands in for UnityEngine.AnimatorCullingMode: when an animator animates.
namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate }
}

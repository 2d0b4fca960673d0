// Stands in for UnityEngine.PrimitiveType: the shapes GameObject.CreatePrimitive makes.
namespace UnityEngine
{
    public enum PrimitiveType { Cylinder }
}

// Stands in for UnityEngine.KeyCode: the keys src names.
namespace UnityEngine
{
    public enum KeyCode { None, Alpha1, Alpha2, Alpha3, B, Delete, Escape, G, K, LeftShift, N, RightShift, Y, Z }
}

// Stands in for the namespace Jotunn.GUI, which src/ names in a using directive without taking any member of it.
namespace Jotunn.GUI
{
    internal static class NamespaceMarker
    {
    }
}

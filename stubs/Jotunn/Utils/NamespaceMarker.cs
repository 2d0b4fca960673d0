// Stands in for the namespace Jotunn.Utils, which src/ names in using directives without taking any member of it.
namespace Jotunn.Utils
{
    internal static class NamespaceMarker
    {
    }
}

// Stands in for UnityEngine.Joint: a physics joint, which does nothing here.
namespace UnityEngine
{
    public class Joint : Component { }
}

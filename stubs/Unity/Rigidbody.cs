// Stands in for UnityEngine.Rigidbody: keeps its velocity, mass and flags; its position is the transform's.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }
}

/*
 * Holds a crate's visual, base box centre and size, and collider.
 */
using UnityEngine;

namespace QUAVETO
{
    internal sealed class PackCrate : MonoBehaviour
    {
        public Transform Visual;
        public Vector3 BaseCenter;
        public Vector3 BaseSize;
        public BoxCollider Box;
    }
}

// Stands in for the game's ZSyncTransform: the component that keeps a networked object's transform in its ZDO; here only its type.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
}

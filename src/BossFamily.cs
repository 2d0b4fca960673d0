using UnityEngine;

namespace QUAVETO
{
    // Stamps the family onto a boss prefab.
    internal sealed class BossFamily : MonoBehaviour
    {
        internal string Family;
    }
}

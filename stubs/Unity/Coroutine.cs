// Stands in for UnityEngine.Coroutine: a running enumerator owned by a MonoBehaviour.
using System.Collections;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal System.Collections.Generic.List<IEnumerator> Stack = new System.Collections.Generic.List<IEnumerator>();
        internal bool Done;
    }
}

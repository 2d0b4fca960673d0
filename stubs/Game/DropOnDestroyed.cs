// Stands in for the game's DropOnDestroyed (what an object drops when it is destroyed).
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void OnDestroyed() { }
}

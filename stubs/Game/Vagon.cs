// Stands in for the game's Vagon: a cart, and whether someone pulls it.
using UnityEngine;

public class Vagon : MonoBehaviour
{
    private bool m_inUse;

    public bool InUse() => m_inUse;
}

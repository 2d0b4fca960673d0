// Stands in for the game's CircleProjector (a ring of markers drawn on the ground).
using UnityEngine;

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
}

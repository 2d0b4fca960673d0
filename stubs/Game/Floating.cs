// Stands in for the game's Floating: what keeps a thing afloat, with its force values.
using UnityEngine;

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_balanceForceFraction = 0.02f;
}

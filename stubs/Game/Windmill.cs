// Stands in for the game's Windmill: its power output, kept plainly.
using UnityEngine;

public class Windmill : MonoBehaviour
{
    private float m_cover;

    public float GetPowerOutput() => 1f - m_cover;
}

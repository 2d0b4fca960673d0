// Stands in for the game's TerrainModifier: the levelling, smoothing and painting a placed object asks of the ground around it.
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }

    public bool m_level;
    public float m_levelRadius = 2f;
    public float m_levelOffset;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_square = true;
    public bool m_paintCleared = true;
    public float m_paintRadius = 2f;
    public PaintType m_paintType;
}

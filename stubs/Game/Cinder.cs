// Stands in for the game's Cinder (a flying fire spark).
using UnityEngine;

public class Cinder : MonoBehaviour
{
    public float m_gravity = 10f;
    public float m_drag;
    public float m_windStrength;
    public float m_chanceToIgniteGrass;
    public int m_spread;
    public EffectList m_hitEffects = new EffectList();

    public Vector3 m_vel;
    public bool m_haveHit;

    public void Setup(Vector3 vel, int spread)
    {
        m_vel = vel;
        m_spread = spread;
    }

    public void OnHit(Vector3 point) => m_haveHit = true;
}

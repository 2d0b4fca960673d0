// Stands in for the game's Demister: the wisp's mist-clearing field.
using UnityEngine;

public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;
}

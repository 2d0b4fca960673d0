// Stands in for the game's Demister (an object that clears the mist around it).
using UnityEngine;

public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;
}

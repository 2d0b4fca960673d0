// Stands in for the game's CharacterTimedDestruction (a creature that vanishes after a while).
using UnityEngine;

public class CharacterTimedDestruction : MonoBehaviour
{
    public float m_timeout;

    public void Trigger(float timeout) => m_timeout = timeout;
}

// Stands in for the game's FishingFloat: the float of a fishing rod, with its owner and stamina costs.
using UnityEngine;

public class FishingFloat : MonoBehaviour
{
    public float m_hookedStaminaPerSec = 1f;
    public float m_hookedStaminaPerSecMaxSkill = 0.2f;
    private Character m_owner;

    private Character GetOwner() => m_owner;

    private void FixedUpdate()
    {
    }

    private void Catch(Fish fish, Character owner)
    {
    }
}

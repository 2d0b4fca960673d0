// Stands in for the game's CharacterAnimEvent: the bridge from a character's animation events to the character.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;

    protected virtual void Awake()
    {
        if (m_character == null) m_character = GetComponentInParent<Character>();
        if (m_animator == null) m_animator = GetComponent<Animator>();
    }

    protected virtual void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
    }

    public void Speed(float speedScale)
    {
        if (m_animator != null) m_animator.speed = speedScale;
    }

    public void OnAttackTrigger()
    {
        if (m_character is Humanoid humanoid) humanoid.OnAttackTrigger();
    }
}

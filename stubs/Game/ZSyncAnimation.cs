// Stands in for the game's ZSyncAnimation: passes animation triggers and parameters on to the Animator.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    protected virtual void Awake()
    {
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>();
    }

    protected virtual void FixedUpdate()
    {
        SyncParameters();
    }

    public void SyncParameters()
    {
    }

    public void SetTrigger(string name)
    {
        RPC_SetTrigger(0L, name);
    }

    public void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }

    public void SetSpeed(float speed)
    {
        if (m_animator != null) m_animator.speed = speed;
    }
}

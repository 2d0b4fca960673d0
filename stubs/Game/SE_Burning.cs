// Stands in for the game's SE_Burning (fire damage over time).
public class SE_Burning : SE_Stats
{
    public float m_damageInterval = 1f;
    public float m_fireDamageLeft;
    public float m_fireDamagePerHit;
    public float m_timer;

    public bool AddFireDamage(float damage)
    {
        m_fireDamageLeft += damage;
        return true;
    }
}

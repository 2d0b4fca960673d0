// Stands in for the game's SE_Poison (poison damage over time).
public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_damageLeft;
    public float m_damagePerHit;
    public float m_timer;

    public void AddDamage(float damage) => m_damageLeft += damage;
}

// Stands in for the game's SE_Frost (the frost status effect).
public class SE_Frost : StatusEffect
{
    public float m_minSpeedFactor;
}

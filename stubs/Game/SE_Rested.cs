// Stands in for the game's SE_Rested (the rested status effect).
public class SE_Rested : SE_Stats
{
    public float m_baseTTL;
    public float m_TTLPerComfortLevel;

    public void UpdateTTL() { }
}

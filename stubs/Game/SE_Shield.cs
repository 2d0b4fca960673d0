// Stands in for the game's SE_Shield (a status effect that absorbs damage).
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage;
    public int m_ttlPerItemLevel;
    public Skills.SkillType m_levelUpSkillOnBreak;
}

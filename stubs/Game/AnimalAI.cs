// Stands in for the game's AnimalAI (a passive creature's brain).
public class AnimalAI : BaseAI
{
    public Character m_target;
    public float m_updateTargetTimer;

    public override bool UpdateAI(float dt) => true;

    public override Character GetTargetCreature() => m_target;
}

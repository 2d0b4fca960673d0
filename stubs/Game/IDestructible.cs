// Stands in for the game's IDestructible: anything that takes a hit.
public interface IDestructible
{
    void Damage(HitData hit);
}

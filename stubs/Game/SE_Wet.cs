// Stands in for the game's SE_Wet (the wet status effect).
public class SE_Wet : SE_Stats
{
    public override void UpdateStatusEffect(float dt) => base.UpdateStatusEffect(dt);
}

// Stands in for the game's IDoodadController: a thing the player steers or rides (a saddle, a ship's rudder).
public interface IDoodadController
{
}

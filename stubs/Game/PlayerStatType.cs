// Stands in for the game's PlayerStatType: the kinds of statistics a player profile counts.
public enum PlayerStatType
{
    Builds,
    Mines
}

// Stands in for the game's Hoverable: an object that names itself and shows a text while the player looks at it.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

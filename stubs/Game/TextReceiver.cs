// Stands in for the game's TextReceiver: an object whose text the player can edit.
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

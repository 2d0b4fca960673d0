// Stands in for the game's DestructibleType: what kind of thing a Destructible is.
public enum DestructibleType { None, Default, Tree, Character }

// Stands in for the game's GlobalKeys: the names of the world's settings keys that src reads.
public enum GlobalKeys { PassiveMobs, NoBuildCost, Fire, DeathSkillsReset, DeathKeepEquip, DeathDeleteUnequipped, DeathDeleteItems }

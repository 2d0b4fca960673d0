// Stands in for the game's ZDOVars: the hashes of the ZDO keys that the game's objects keep their values under.
public static class ZDOVars
{
    /// <summary>
    /// These hashes come from this document's GetStableHashCode stub (FNV-1a), so they need not
    /// equal the hashes the game itself keeps these keys under.
    /// </summary>
    public static readonly int s_TCData = "TCData".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_aliveTime = "aliveTime".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_attackers = "attackers".GetStableHashCode();
    public static readonly int s_baseValue = "baseValue".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "haveSaddle".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_patrolSpawnPoint = "patrolSpawnPoint".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "pickedTime".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnPoint".GetStableHashCode();
    public static readonly int s_spawnTime = "spawnTime".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "tameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "tameTimeLeft".GetStableHashCode();
}

// Stands in for the game's PlayerProfile: a saved character's name, id and statistics.
using System.Collections.Generic;

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
    }

    public PlayerStats[] m_playerStats = { new PlayerStats() };

    private string m_playerName = "";
    private long m_playerID;

    public PlayerProfile(string name, long playerID)
    {
        m_playerName = name;
        m_playerID = playerID;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public void IncrementStatBuildPiecePlaced(string name, float amount, bool cheat)
    {
        Dictionary<string, float> placed = m_playerStats[0].m_piecesPlacedStats;
        placed.TryGetValue(name, out float value);
        placed[name] = value + amount;
    }
}

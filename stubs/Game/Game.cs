// Stands in for the game's session object (Game): the player profile in use and the world's settings.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public static int m_worldLevel;
    public static float m_eventRate = 1f;
    public static float m_localDamgeTakenRate = 1f;

    public float m_worldLevelMineHPMultiplier;

    /// <summary>The profile of the local player; the host sets it.</summary>
    public PlayerProfile m_playerProfile;

    public void Awake()
    {
        instance = this;
    }

    public void Start()
    {
    }

    public void Update()
    {
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void OnApplicationQuit()
    {
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // Saving the profile writes the local player's data with it.
    public void SavePlayerProfile(bool logout)
    {
        Player.m_localPlayer?.Save(new ZPackage());
    }

    public void Logout()
    {
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool cheated = false)
    {
        if (m_playerProfile == null || m_playerProfile.m_playerStats.Length == 0) return;
        var stats = m_playerProfile.m_playerStats[0].m_stats;
        stats.TryGetValue(stat, out float had);
        stats[stat] = had + amount;
    }
}

// Stands in for the game's EnvMan: the day clock, the current weather and biome, the weathers and the biomes' weather lists, and the cold, wet and freezing flags.
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    private static bool s_isCold;
    private static bool s_isWet;
    private static bool s_isFreezing;

    public long m_dayLengthSec = 1200L;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    public EnvSetup m_currentEnv;
    private long m_environmentPeriod;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsCold() => s_isCold;
    public static bool IsFreezing() => s_isFreezing;

    private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public int GetDay() => GetDay(Now());

    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    // The night is the first and last quarter of each day.
    public static bool IsNight()
    {
        if (instance == null) return false;
        double fraction = Now() % instance.m_dayLengthSec / instance.m_dayLengthSec;
        return fraction < 0.25 || fraction > 0.75;
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    // The biome under the local player.
    public Heightmap.Biome GetCurrentBiome() => Player.m_localPlayer != null ? Heightmap.FindBiome(Player.m_localPlayer.transform.position) : Heightmap.Biome.None;

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome)
    {
        BiomeEnvSetup setup = m_biomes.Find(b => b.m_biome == biome.Biome);
        return setup != null ? new List<EnvEntry>(setup.m_environments) : new List<EnvEntry>();
    }
}

// Stands in for the game's TerrainOp: a terrain tool's component, holding the settings of what it does to the ground.
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
    }

    public Settings m_settings = new Settings();
}

// Stands in for the game's intro cinematics (CinematicsManager).
using UnityEngine;

public class CinematicsManager : MonoBehaviour
{
    public bool m_introOnStartup;

    public void Awake()
    {
    }
}

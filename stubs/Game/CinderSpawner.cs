// Stands in for the game's CinderSpawner (what throws a fire's sparks).
using UnityEngine;

public class CinderSpawner : MonoBehaviour
{
    public GameObject m_cinderPrefab;
    public float m_cinderVel;
}

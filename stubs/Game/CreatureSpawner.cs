// Stands in for the game's CreatureSpawner (a fixed point that spawns one creature).
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public ZNetView m_nview;

    public void UpdateSpawner() { }
}

// Stands in for the game's ClutterSystem: the grass around the player, which src asks to grow again where the ground changed.
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    private void Awake() => instance = this;

    public void ResetGrass(Vector3 center, float radius)
    {
    }
}

// Stands in for the game's GameCamera: the player's camera, found by its instance.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }
}

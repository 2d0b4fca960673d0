// Stands in for the game's GameCamera: the player's camera, found by its instance; it looks from the local player's eye where the
// player looks.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.GetEyePoint();
        transform.rotation = Quaternion.LookRotation(player.GetLookDir());
    }
}

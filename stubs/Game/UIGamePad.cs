// Stands in for the game's gamepad hint of a button (UIGamePad).
using UnityEngine;

public class UIGamePad : MonoBehaviour
{
}

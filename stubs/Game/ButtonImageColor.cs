// Stands in for the game's button colouring (ButtonImageColor).
using UnityEngine;

public class ButtonImageColor : MonoBehaviour
{
}

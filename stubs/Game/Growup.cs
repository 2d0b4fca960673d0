// Stands in for the game's Growup (a young creature growing into an adult).
using UnityEngine;

public class Growup : MonoBehaviour
{
    public void GrowUpdate() { }
}

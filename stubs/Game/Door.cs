// Stands in for the game's Door: a door that is open or shut.
using UnityEngine;

public class Door : MonoBehaviour
{
}

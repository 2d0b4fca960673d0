// Stands in for the game's LocationProxy: the networked object a placed location stands on; the location's parts are under it.
using UnityEngine;

public class LocationProxy : MonoBehaviour
{
}

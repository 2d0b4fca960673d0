// Stands in for the game's StaticTarget: a still object that creatures may attack.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}

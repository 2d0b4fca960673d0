// Stands in for the game's Fish: a fish swimming in the water, caught as an item.
using UnityEngine;

public class Fish : MonoBehaviour
{
}

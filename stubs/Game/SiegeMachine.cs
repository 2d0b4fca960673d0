// Stands in for the game's SiegeMachine: a battering ram.
using UnityEngine;

public class SiegeMachine : MonoBehaviour
{
}

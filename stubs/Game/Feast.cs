// Stands in for the game's Feast: a placed feast piece and the food item it serves.
using UnityEngine;

public class Feast : MonoBehaviour
{
    public ItemDrop m_foodItem;
}

// Stands in for the game's inventory grid (InventoryGrid): the grid of one inventory in the window.
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Move,
        Drop,
    }

    public Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>The stand-in moves no items; nothing is dropped.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) => false;
}

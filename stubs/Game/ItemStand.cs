// Stands in for the game's ItemStand: a stand or socket that takes the items it supports.
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
}

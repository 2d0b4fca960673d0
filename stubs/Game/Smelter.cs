// Stands in for the game's Smelter: a kiln, furnace or the like, with fuel and an ore queue kept in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ItemDrop m_fuelItem;
    public int m_maxFuel = 3;
    public int m_maxOre = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    private ZDO Data => m_nview != null ? m_nview.GetZDO() : null;

    private float GetFuel() => Data != null ? Data.GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    private void SetFuel(float fuel) => Data?.Set(ZDOVars.s_fuel, fuel);

    private int GetQueueSize() => Data != null ? Data.GetInt("queued", 0) : 0;

    private void QueueOre(string name, bool cheated)
    {
        if (Data == null) return;
        int size = GetQueueSize();
        Data.Set("item" + size, name);
        Data.Set("queued", size + 1);
    }

    private bool IsItemAllowed(string itemName) => m_conversion.Exists(c => c.m_from != null && c.m_from.gameObject.name == itemName);

    public bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name) || GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        QueueOre(item.m_dropPrefab.name, false);
        return true;
    }

    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        // The user's inventory is never checked for the fuel item, and the item argument is
        // ignored. The game's smelter refuses fuel the user doesn't carry.
        if (m_fuelItem == null || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        SetFuel(GetFuel() + 1f);
        return true;
    }

    public string OnHoverAddOre() => GetQueueSize() + " / " + m_maxOre;

    public string OnHoverAddFuel() => GetFuel() + " / " + m_maxFuel;
}

// Stands in for the game's Pickable: a bush or plant to pick, with its picked state kept in its ZDO.
using System;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public GameObject m_hideWhenPicked;
    public bool m_defaultPicked;
    private ZNetView m_nview;
    private bool m_picked;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_picked = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked) : m_defaultPicked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!m_picked);
    }

    // A picked plant grows back once its respawn time has passed since it was picked.
    private void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || m_nview == null || m_nview.GetZDO() == null || ZNet.instance == null) return;
        DateTime picked = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L));
        if ((ZNet.instance.GetTime() - picked).TotalMinutes > m_respawnTimeMinutes) SetPicked(false);
    }

    public string GetHoverText() => m_picked ? "" : GetHoverName();

    public string GetHoverName()
    {
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked) return false;
        // The item goes straight into the picker's inventory in this stub, whereas the game's
        // Pickable picks through an RPC and spawns the item as a drop in the world.
        if (m_itemPrefab != null) character.GetInventory().AddItem(m_itemPrefab, m_amount);
        SetPicked(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
            if (picked && ZNet.instance != null) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        }
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }
}

// Stands in for the game's Incinerator: the obliterator, which empties its container when it burns.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Incinerate waits a frame, clears the container, then sends uid the burned item count.
/// </summary>
public class Incinerator : MonoBehaviour
{
    public Container m_container;
    public GameObject m_lightingAOEs;
    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    private IEnumerator Incinerate(long uid)
    {
        yield return null;
        List<ItemDrop> burned = new List<ItemDrop>();
        foreach (ItemDrop.ItemData item in m_container.GetInventory().GetAllItems())
        {
            ItemDrop drop = item.m_dropPrefab != null ? item.m_dropPrefab.GetComponent<ItemDrop>() : null;
            if (drop != null) burned.Add(drop);
        }
        m_container.GetInventory().RemoveAll();
        if (m_nview != null) m_nview.InvokeRPC(uid, "RPC_IncinerateRespons", burned.Count);
    }
}

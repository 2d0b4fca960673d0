// Stands in for the game's Beehive: a hive whose honey level and progress are kept in its ZDO.
using UnityEngine;

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    private int GetHoneyLevel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;

    public string GetHoverText() => name + " (" + GetHoneyLevel() + "/" + m_maxHoney + ")";

    public string GetHoverName() => name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        int level = GetHoneyLevel();
        if (repeat || level <= 0) return false;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

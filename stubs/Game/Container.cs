// Stands in for the game's Container: a chest whose Inventory is kept in its ZDO as a byte array.
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_destroyedLootPrefab;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_inUse;
    private bool m_loading;
    private float m_hoverOffset;

    protected virtual void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview != null && m_nview.GetZDO() != null) Load();
        // Once a second the chest looks whether its contents changed in its ZDO.
        InvokeRepeating(nameof(CheckForChanges), 0f, 1f);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public string GetHoverName() => m_name;

    public float GetHoverOffset() => m_hoverOffset;

    public string GetHoverText() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_inUse = true;
        if (InventoryGui.instance != null) InventoryGui.instance.m_currentContainer = this;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || m_nview == null || m_nview.GetZDO() == null
        || m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) == playerID;

    private void RPC_RequestOpen(long uid, long playerID)
    {
    }

    public void StackAll()
    {
    }

    public void AddDefaultItems()
    {
        foreach (GameObject item in m_defaultItems.GetDropList()) m_inventory.AddItem(item, 1);
    }

    private void DropAllItems(GameObject lootContainerPrefab)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, item.m_stack, transform.position, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    private void OnContainerChanged()
    {
        if (!m_loading) Save();
    }

    private void CheckForChanges()
    {
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    private void Save()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    private bool Load()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return false;
        byte[] items = zdo.GetByteArray(ZDOVars.s_items, null);
        m_lastRevision = zdo.DataRevision;
        if (items == null) return false;
        m_loading = true;
        m_inventory.Load(new ZPackage(items));
        m_loading = false;
        return true;
    }
}

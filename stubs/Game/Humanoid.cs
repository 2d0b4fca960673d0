// Stands in for the game's Humanoid: a character with an inventory, equipped items and attacks.
using UnityEngine;

public class Humanoid : Character
{
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_trinketItem;
    public Attack m_currentAttack;
    public float m_blockTimer;

    protected Inventory m_inventory;
    private ItemDrop.ItemData m_ammoItem;
    private float m_attackDrawPercentage;

    protected override void Awake()
    {
        base.Awake();
        if (m_inventory == null) m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    protected override void Start()
    {
        GiveDefaultItems();
    }

    public Inventory GetInventory() => m_inventory;

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets.Length > 0)
            foreach (GameObject prefab in m_randomSets[Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        m_inventory.AddItem(item);
        EquipItem(item, false);
    }

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                m_trinketItem = item;
                break;
            default:
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in EquippedItems()) UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && System.Array.IndexOf(EquippedItems(), item) >= 0;

    protected ItemDrop.ItemData[] EquippedItems() => new[] { m_rightItem, m_leftItem, m_chestItem, m_trinketItem, m_ammoItem };

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, weapon, GetAttackDrawPercentage())) return false;
        m_currentAttack = attack;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    public void OnAttackTrigger()
    {
        m_currentAttack?.OnAttackTrigger();
    }

    public float GetAttackDrawPercentage() => m_attackDrawPercentage;

    public bool BlockAttack(HitData hit, Character attacker)
    {
        return GetCurrentBlocker() != null && m_blockTimer >= 0f;
    }

    public bool HideHandItems()
    {
        bool hidden = m_rightItem != null || m_leftItem != null;
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        return hidden;
    }

    public void UseItem(ItemDrop.ItemData item)
    {
        EquipItem(item);
    }
}

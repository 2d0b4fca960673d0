// Stands in for the game's Humanoid: a character with an inventory, equipped items and attacks.
using System.Collections.Generic;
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
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_trinketItem;
    public Attack m_currentAttack;
    public float m_blockTimer;

    protected Inventory m_inventory;
    private ItemDrop.ItemData m_ammoItem;
    private float m_attackDrawPercentage;
    private readonly List<StatusEffect> m_setEffects = new List<StatusEffect>();

    protected override void Awake()
    {
        base.Awake();
        if (m_inventory == null) m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    protected override void Start()
    {
        GiveDefaultItems();
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack != null && !m_currentAttack.IsDone()) m_currentAttack.Update(Time.fixedDeltaTime);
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

    /// <summary>
    /// With both hands empty this gives null, so StartAttack fails; the game falls back to its
    /// unarmed weapon.
    /// </summary>
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    /// <summary>
    /// Fills the slot without unequipping the item already there, which keeps m_equipped, and
    /// without freeing the other hand for two-handed weapons; it also ignores triggerEquipEffects.
    /// The game does all of these and refuses items the character can't equip.
    /// </summary>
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
            case ItemDrop.ItemData.ItemType.Helmet:
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                m_shoulderItem = item;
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
        UpdateSetEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        UpdateSetEffects();
    }

    // A set's effect is on while m_setSize of its pieces are worn.
    private void UpdateSetEffects()
    {
        ItemDrop.ItemData[] worn = EquippedItems();
        List<StatusEffect> sets = new List<StatusEffect>();
        foreach (ItemDrop.ItemData item in worn)
        {
            if (item == null || item.m_shared.m_setStatusEffect == null || item.m_shared.m_setSize <= 0) continue;
            int pieces = 0;
            foreach (ItemDrop.ItemData other in worn)
                if (other != null && other.m_shared.m_setName == item.m_shared.m_setName) pieces++;
            if (pieces >= item.m_shared.m_setSize && !sets.Contains(item.m_shared.m_setStatusEffect)) sets.Add(item.m_shared.m_setStatusEffect);
        }
        foreach (StatusEffect se in m_setEffects)
            if (!sets.Contains(se)) GetSEMan().RemoveStatusEffect(se.NameHash(), true);
        foreach (StatusEffect se in sets)
            if (!m_setEffects.Contains(se)) GetSEMan().AddStatusEffect(se);
        m_setEffects.Clear();
        m_setEffects.AddRange(sets);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in EquippedItems()) UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && System.Array.IndexOf(EquippedItems(), item) >= 0;

    protected ItemDrop.ItemData[] EquippedItems() =>
        new[] { m_rightItem, m_leftItem, m_chestItem, m_helmetItem, m_legItem, m_shoulderItem, m_trinketItem, m_ammoItem };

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

    /// <summary>
    /// Only reports whether a blocker is held and m_blockTimer is not negative; the game also
    /// spends stamina, may parry and reduces the hit's damage.
    /// </summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        return GetCurrentBlocker() != null && m_blockTimer >= 0f;
    }

    /// <summary>
    /// Unequips both hand items for good; the game stores them so ShowHandItems can bring them
    /// back.
    /// </summary>
    public bool HideHandItems()
    {
        bool hidden = m_rightItem != null || m_leftItem != null;
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        return hidden;
    }

    /// <summary>
    /// Always equips; the game eats food and potions and unequips an item already worn.
    /// </summary>
    public void UseItem(ItemDrop.ItemData item)
    {
        EquipItem(item);
    }
}

// Stands in for the game's ItemDrop: an item lying in the world, with its ItemData and the item's shared data.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ItemData holds one item's own state and refers to a SharedData. Clone copies the fields but
/// builds a new custom-data dictionary, so copies still share the same SharedData. Awake takes the
/// shared data and drop prefab from the ObjectDB prefab with the same name. If no such prefab
/// exists and no drop prefab is set, the object itself becomes the drop prefab. Damage, armor and
/// block power grow linearly for each quality level above 1: for example, armor 10 with 2 per level
/// gives 14 at quality 3. World level and skill factor are ignored. Pickup is allowed when there is
/// no valid net view or the caller is the owner. TimedDestruction does nothing. DropItem spawns the
/// prefab, or a bare object, carrying a clone.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;
    private float m_spawnTime;
    private bool m_inTar;

    protected virtual void Awake()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        // A copy shares the shared data of its prefab in ObjectDB, as the name says.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        ItemDrop source = prefab != null && prefab != gameObject ? prefab.GetComponent<ItemDrop>() : null;
        if (source != null) m_itemData.m_shared = source.m_itemData.m_shared;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        else if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = gameObject;
    }

    private void TimedDestruction()
    {
    }

    private double GetTimeSinceSpawned() => Time.time - m_spawnTime;

    public bool IsPiece() => GetComponent<Piece>() != null;

    public bool InTar() => m_inTar;

    public void SetStack(int stack) => m_itemData.m_stack = stack;

    public void SetQuality(int quality) => m_itemData.m_quality = quality;

    public bool CanPickup(bool autoPickupDelay = true) => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.ClaimOwnership();
    }

    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 0) return false;
        m_itemData.m_stack--;
        if (m_itemData.m_stack <= 0)
        {
            if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
            else UnityEngine.Object.Destroy(gameObject);
        }
        return true;
    }

    public static void OnCreateNew(ItemDrop item, bool cheated) => item.m_itemData.m_cheated = cheated;

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        GameObject go = prefab != null ? UnityEngine.Object.Instantiate(prefab, position, rotation) : new GameObject(item.m_shared.m_name);
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_pickedUp;
        public bool m_cheated;
        public GameObject m_dropPrefab;
        public GameObject m_lastProjectile;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;

        public Sprite GetIcon() =>
            m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            HitData.DamageTypes perLevel = m_shared.m_damagesPerLevel.Clone();
            perLevel.Modify(Mathf.Max(0, quality - 1));
            damage.Add(perLevel);
            return damage;
        }

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);

        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower() => m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetBlockPower(float skillFactor) => m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetBlockPower(int quality, float skillFactor) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetWeaponLoadingTime() => m_shared.m_attack.m_reloadTime;

        public float GetDrawStaminaDrain() => m_shared.m_attack.m_drawStaminaDrain;

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool rawText) =>
            item.m_shared.m_description;

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_questItem;
            public bool m_teleportable = true;
            public Material m_armorMaterial;
            public float m_breakChance;
            public float m_upgradeChance;
            public int m_successUpgradeSteps;
            public float m_eitrRegenModifier;
            public float m_heatResistanceModifier;
            public float m_foodEatAnimTime;
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
            public float m_attackStatusEffectChance = 1f;
            public bool m_blockable;
            public bool m_dodgeable;
            public int m_hitVariant;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Skills.SkillType m_skillType;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus;
            public float m_attackForce;
            public float m_backstabBonus;
            public float m_movementModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public bool m_isDrink;
            public string m_ammoType = "";
            public float m_aiAttackRange;
            public float m_aiAttackInterval;
            public bool m_tamedOnly;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public ItemDrop m_appendToolTip;
        }
    }
}

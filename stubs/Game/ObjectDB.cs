// Stands in for the game's ObjectDB: the lists of item prefabs, recipes and status effects, looked up by name or hash.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    protected virtual void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item != null && item.name.GetStableHashCode() == hash);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        item == null ? null : m_recipes.Find(recipe => recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    // An item's or a piece's terrain tool, by the prefab's name.
    public bool TryGetTerrainOp(string name, out TerrainOp op)
    {
        GameObject prefab = GetItemPrefab(name) ?? (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null);
        op = prefab != null ? prefab.GetComponent<TerrainOp>() : null;
        return op != null;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect != null && effect.NameHash() == nameHash);
}

// Stands in for the game's inventory and crafting window (InventoryGui): what it shows and what is dragged.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    /// <summary>One row of the recipe list.</summary>
    public class RecipeDataPair
    {
        public Recipe Recipe { get; set; }
        public ItemDrop.ItemData ItemData { get; set; }
        public GameObject InterfaceElement { get; set; }
        public bool CanCraft { get; set; }
    }

    public static InventoryGui instance;

    /// <summary>Whether the window is open.</summary>
    public bool m_open;
    /// <summary>Whether the craft tab (not the upgrade tab) is chosen.</summary>
    public bool m_craftTabChosen = true;

    public RectTransform m_crafting;
    public Button m_repairButton;
    public Button m_tabCraft;
    public RectTransform m_recipeListRoot;
    public Scrollbar m_recipeListScroll;
    public float m_recipeListSpace;
    public float m_recipeListBaseSize;
    public TMP_Text m_itemCraftType;
    public EffectList m_moveItemEffects = new EffectList();
    public float m_autoCloseDistance;
    public Container m_currentContainer;

    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public float m_craftTimer = -1f;

    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;

    public static bool IsVisible() => instance != null && instance.m_open;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool InCraftTab() => m_craftTabChosen;

    public void UpdateCraftingPanel(bool focus = false)
    {
    }

    public void UpdateRecipeList(List<Recipe> recipes)
    {
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe, ItemData = item, CanCraft = canCraft });
    }

    public void UpdateRecipe(Player player, float dt)
    {
    }

    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
    }

    public int GetSelectedRecipeIndex() => m_selectedRecipe != null ? m_availableRecipes.IndexOf(m_selectedRecipe) : -1;

    public void OnCraftPressed()
    {
    }

    public void DoCrafting(Player player)
    {
    }

    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        return req != null && req.m_resItem != null;
    }

    public void UpdateContainer(Player player)
    {
    }

    public void UpdateItemDrag()
    {
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) m_dragGo = null;
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
    }

    public void OnDropOutside()
    {
    }

    public void OnTakeAll()
    {
    }

    public void OnStackAll()
    {
    }

    /// <summary>The window itself keeps no list of worn items, so it finds none to repair.</summary>
    public bool HaveRepairableItems() => false;

    public void RepairOneItem()
    {
    }
}

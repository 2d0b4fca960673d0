// Stands in for the game's inventory and crafting window (InventoryGui): what it shows, what it crafts and what is dragged.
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
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public EffectList m_moveItemEffects = new EffectList();
    public float m_autoCloseDistance;
    public Container m_currentContainer;
    public InventoryGrid m_containerGrid;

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

    // While the window is open, the chosen craft goes on and the open chest is looked at.
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_open && player != null) UpdateRecipe(player, Time.deltaTime);
        if (m_open && player != null) UpdateContainer(player);
    }

    public bool InCraftTab() => m_craftTabChosen;

    // The window opens on the container given (or none), with the list of the player's station.
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_open = true;
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        m_open = false;
        m_currentContainer = null;
    }

    // The list of what the player makes where they stand: the enabled recipes of their station, or of none.
    public void UpdateCraftingPanel(bool focus = false)
    {
        Player player = Player.m_localPlayer;
        if (!m_open || player == null) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        UpdateRecipeList(ObjectDB.instance.m_recipes.FindAll(recipe => recipe != null && recipe.m_enabled && recipe.m_item != null
            && (recipe.m_craftingStation == null || (station != null && recipe.m_craftingStation.m_name == station.m_name))));
    }

    // The rows made anew: on the craft tab one a recipe, on the upgrade tab one a carried item below its top level that a recipe makes.
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (RecipeDataPair pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            if (m_craftTabChosen)
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
                continue;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
            }
        }
    }

    // A row of the list, under its root and one row below the last, with the item's name.
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        var element = new GameObject("RecipeElement", typeof(RectTransform));
        element.transform.SetParent(m_recipeListRoot, false);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, m_availableRecipes.Count * -m_recipeListSpace);
        var label = new GameObject("name", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(element.transform, false);
        if (recipe.m_item != null) label.GetComponent<TMP_Text>().text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe, ItemData = item, CanCraft = canCraft, InterfaceElement = element });
    }

    // The selected recipe's requirements are shown for the level it makes; a started craft is made at the next update.
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_selectedRecipe != null)
        {
            int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
            Piece.Requirement[] resources = m_selectedRecipe.Recipe.m_resources;
            for (int i = 0; i < m_recipeRequirementList.Length; i++)
                SetupRequirement(m_recipeRequirementList[i].transform, i < resources.Length ? resources[i] : null, player, true, quality);
        }
        if (m_craftTimer < 0f) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
    }

    public int GetSelectedRecipeIndex() => m_selectedRecipe != null ? m_availableRecipes.IndexOf(m_selectedRecipe) : -1;

    // The chosen entry's recipe, and the item it upgrades, start to be crafted.
    public void OnCraftPressed()
    {
        if (m_selectedRecipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    // The recipe made at the player's station: its resources used for the level made, then a new item, or the upgraded
    // item replaced in its cell by one a level higher.
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        if (upgrade != null && !inventory.ContainsItem(upgrade)) return;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
        Vector2i at = new Vector2i(-1, -1);
        if (upgrade != null)
        {
            player.UnequipItem(upgrade, false);
            inventory.RemoveItem(upgrade);
            at = upgrade.m_gridPos;
        }
        inventory.AddItem(m_craftRecipe.m_item.gameObject.name, upgrade != null ? upgrade.m_stack : m_craftRecipe.m_amount, quality,
            upgrade != null ? upgrade.m_variant : 0, player.GetPlayerID(), player.GetPlayerName(), at, false, false, true);
    }

    // A requirement's element: hidden for none, else its item's icon, its name and the amount the player holds of the amount needed.
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        if (req == null || req.m_resItem == null)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        elementRoot.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
        TMP_Text name = elementRoot.Find("res_name").GetComponent<TMP_Text>();
        name.text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
        int held = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true);
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = held + "/" + req.GetAmount(quality);
        return true;
    }

    // With a chest open, the window closes when the chest is gone, farther from the player than m_autoCloseDistance or not this
    // machine's; else the chest's grid shows its inventory, and the held stack-all button stacks into it.
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer is null) return;
        if (m_currentContainer == null || Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance
            || !m_currentContainer.IsOwner())
        {
            Hide();
            return;
        }
        m_containerGrid.m_inventory = m_currentContainer.GetInventory();
        if (ZInput.GetButton("StackAll")) m_currentContainer.StackAll();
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

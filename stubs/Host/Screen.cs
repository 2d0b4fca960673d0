// The host's part: the game's screen objects that the mod reads or adds to, each with the members the mod reads.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    internal static class Screen
    {
        // The screen wakes whole: the messages, the HUD, the map, the creatures' bars, the inventory window, the floating texts and the
        // menu.
        internal static void Make()
        {
            var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            gui.SetActive(false);
            Part(gui, "MessageHud").AddComponent<MessageHud>();
            MakeEnemyHud(gui);
            MakeHud(gui);
            var map = Part(gui, "Minimap").AddComponent<Minimap>();
            map.m_biomeNameSmall = Part(Part(map.gameObject, "small"), "BiomeName").AddComponent<TextMeshProUGUI>();
            // The fog of the explored area, 256 texels of 64 m a side, and the large map's material.
            map.m_textureSize = 256;
            map.m_pixelSize = 64f;
            map.m_exploreRadius = 100f;
            map.m_explored = new System.Collections.BitArray(256 * 256);
            map.m_mapLargeShader = new Material(new Shader { name = "Custom/MinimapLarge" });
            MakeInventoryGui(gui);
            Part(gui, "DamageText").AddComponent<DamageText>();
            Part(gui, "Menu").AddComponent<Menu>();
            gui.SetActive(true);
        }

        // The inventory window's grid shows the spawned player's inventory.
        internal static void Show(Player player) =>
            InventoryGui.instance.transform.Find("PlayerGrid").GetComponent<InventoryGrid>().m_inventory = player.GetInventory();

        // The HUD's root with the build and ship HUDs (hidden), the guardian power's slot (its icon, name, time and frame), the
        // adrenaline bar and the three food slots.
        private static void MakeHud(GameObject gui)
        {
            var hud = Part(gui, "Hud").AddComponent<Hud>();
            hud.m_rootObject = Part(hud.gameObject, "hudroot");
            hud.m_buildHud = Part(hud.m_rootObject, "BuildHud");
            hud.m_buildHud.SetActive(false);
            hud.m_shipHudRoot = Part(hud.m_rootObject, "ShipHud");
            hud.m_shipHudRoot.SetActive(false);
            var power = Part(hud.m_rootObject, "GuardianPower");
            hud.m_gpRoot = (RectTransform)power.transform;
            Part(power, "Icon").AddComponent<Image>();
            hud.m_gpName = Part(power, "Name").AddComponent<TextMeshProUGUI>();
            Part(power, "TimeText").AddComponent<TextMeshProUGUI>();
            Part(power, "selected");
            Part(power, "TimeBar").AddComponent<Image>();
            var adrenaline = Part(hud.m_rootObject, "AdrenalineBar").AddComponent<GuiBar>();
            adrenaline.m_bar = (RectTransform)Part(adrenaline.gameObject, "bar").transform;
            adrenaline.m_bar.gameObject.AddComponent<Image>();
            var foods = Part(hud.m_rootObject, "Food");
            hud.m_foodBars = new Image[3];
            hud.m_foodIcons = new Image[3];
            hud.m_foodTime = new TMP_Text[3];
            for (int i = 0; i < 3; i++)
            {
                var slot = Part(foods, "food" + i);
                slot.transform.localPosition = new Vector3(0f, 40f * i, 0f);
                hud.m_foodBars[i] = Part(slot, "bar").AddComponent<Image>();
                hud.m_foodIcons[i] = Part(slot, "icon").AddComponent<Image>();
                hud.m_foodTime[i] = Part(slot, "time").AddComponent<TextMeshProUGUI>();
            }
        }

        // The creatures' bars within 10 m of the player (the stand-in's figure), each a copy of a hidden bar: the creature's name, its
        // health frame, a star for level 2 and a row of two for level 3.
        private static void MakeEnemyHud(GameObject gui)
        {
            var hud = Part(gui, "EnemyHud").AddComponent<EnemyHud>();
            hud.m_maxShowDistance = 10f;
            hud.m_baseHud = Part(hud.gameObject, "Hud");
            hud.m_baseHud.SetActive(false);
            Part(hud.m_baseHud, "Name").AddComponent<TextMeshProUGUI>();
            ((RectTransform)Part(hud.m_baseHud, "Health").transform).sizeDelta = new Vector2(100f, 8f);
            Part(Part(hud.m_baseHud, "level_2"), "star").AddComponent<Image>();
            var row = Part(hud.m_baseHud, "level_3");
            for (int i = 0; i < 2; i++) ((RectTransform)Part(row, "star").AddComponent<Image>().transform).anchoredPosition = new Vector2(10f * i, 0f);
        }

        // The crafting panel with its craft tab, repair button, item type text, recipe list and requirements, and the grids of the player's and
        // a chest's inventory.
        private static void MakeInventoryGui(GameObject gui)
        {
            var window = Part(gui, "InventoryGui").AddComponent<InventoryGui>();
            window.m_crafting = (RectTransform)Part(window.gameObject, "Crafting").transform;
            var tab = Part(window.m_crafting.gameObject, "TabCraft");
            window.m_tabCraft = tab.AddComponent<Button>();
            Part(tab, "Text").AddComponent<TextMeshProUGUI>();
            window.m_repairButton = Part(window.m_crafting.gameObject, "RepairButton").AddComponent<Button>();
            window.m_itemCraftType = Part(window.m_crafting.gameObject, "ItemCraftType").AddComponent<TextMeshProUGUI>();
            var list = Part(window.m_crafting.gameObject, "RecipeList");
            window.m_recipeListRoot = (RectTransform)Part(list, "Recipes").transform;
            window.m_recipeListScroll = Part(list, "Scroll").AddComponent<Scrollbar>();
            // The selected recipe's four requirement elements, each with its icon, name and amount.
            window.m_recipeRequirementList = new GameObject[4];
            for (int i = 0; i < 4; i++)
            {
                var element = window.m_recipeRequirementList[i] = Part(window.m_crafting.gameObject, "res" + i);
                Part(element, "res_icon").AddComponent<Image>();
                Part(element, "res_name").AddComponent<TextMeshProUGUI>();
                Part(element, "res_amount").AddComponent<TextMeshProUGUI>();
            }
            Part(window.gameObject, "PlayerGrid").AddComponent<InventoryGrid>();
            window.m_containerGrid = Part(window.gameObject, "ContainerGrid").AddComponent<InventoryGrid>();
            window.m_autoCloseDistance = 4f;
        }

        private static GameObject Part(GameObject parent, string name)
        {
            var part = new GameObject(name, typeof(RectTransform));
            part.transform.SetParent(parent.transform, false);
            return part;
        }
    }
}

using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The workbench's upgrade tab lists a second, idol entry for each carried piece of Meadows gear, while a wooden idol is carried;
    // crafting that entry rolls the refined item's level.
    [Collection("mod")]
    public class WorkbenchIdolsTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();
        private readonly Player _me;
        private Recipe _recipe;

        public WorkbenchIdolsTests()
        {
            Started.Ensure();
            _me = Player.m_localPlayer;
        }

        public void Dispose()
        {
            _me.SetCraftingStation(null);
            InventoryGui.instance.Hide();
            InventoryGui.instance.m_craftTabChosen = true;
            InventoryGui.instance.m_availableRecipes.Clear();
            _me.GetInventory().RemoveItem("QuavetoClub", 5);
            _me.GetInventory().RemoveItem(Idol().m_itemData.m_shared.m_name, 5);
            ObjectDB.instance.m_recipes.Remove(_recipe);
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            TestWorld.Undo(_undo);
        }

        // The game's wooden battle idol.
        private static ItemDrop Idol() => ObjectDB.instance.GetItemPrefab("Upgrader0Weapon").GetComponent<ItemDrop>();

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        // The Meadows club of the game (refined with the wooden battle idol) and its recipe; the workbench the player stands at and
        // the upgrade tab chosen, for the window to open on.
        private (ItemDrop Club, InventoryGui Gui) AtTheBench()
        {
            var club = new GameObject("QuavetoClub").AddComponent<ItemDrop>();
            club.gameObject.SetActive(false);
            ObjectDB.instance.m_items.Add(club.gameObject);
            _undo.Add(() => { ObjectDB.instance.m_items.Remove(club.gameObject); UnityEngine.Object.Destroy(club.gameObject); });
            club.m_itemData.m_shared.m_name = "QuavetoClub";
            club.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            club.m_itemData.m_shared.m_maxQuality = 4;
            _recipe = ScriptableObject.CreateInstance<Recipe>();
            _recipe.m_item = club;
            _recipe.m_resources = new[] { new Piece.Requirement { m_resItem = Idol(), m_amount = 1, m_upgraderResource = true } };
            ObjectDB.instance.m_recipes.Add(_recipe);
            var bench = Made(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"))).GetComponent<CraftingStation>();
            _me.SetCraftingStation(bench);
            var gui = InventoryGui.instance;
            // The upgrade tab.
            gui.m_craftTabChosen = false;
            return (club, gui);
        }

        // The row of the list whose name says it is the idol's.
        private static int IdolRow(InventoryGui gui) =>
            gui.m_availableRecipes.FindIndex(row => row.InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().text.EndsWith("(idol)"));

        [Fact]
        public void ACarriedMeadowsClubGetsAnIdolEntryOnlyWithTheIdolCarried()
        {
            var (club, gui) = AtTheBench();
            _me.GetInventory().AddItem(club.gameObject, 1);

            gui.Show(null);
            Assert.Equal(-1, IdolRow(gui));
            Assert.Single(gui.m_availableRecipes, row => row.Recipe == _recipe);
            gui.Hide();
            _me.GetInventory().AddItem(Idol().gameObject, 3);
            gui.Show(null);
            var entry = gui.m_availableRecipes[IdolRow(gui)];
            Assert.Equal(("QuavetoClub", _recipe, 2), (entry.ItemData.m_shared.m_name, entry.Recipe, gui.m_availableRecipes.FindAll(row => row.Recipe == _recipe).Count));
            Assert.False(_me.GetCurrentCraftingStation().m_upgrader);
        }

        [Fact]
        public void TheIdolEntryPickedAndCraftedRollsTheClubsNewLevel()
        {
            // Every roll takes the item a level below the one it had.
            _undo.Add(TestWorld.Set("WorkbenchIdols", "UpgradeChance", 0));
            _undo.Add(TestWorld.Set("WorkbenchIdols", "DowngradeChance", 100));
            var (club, gui) = AtTheBench();
            var carried = club.m_itemData.Clone();
            carried.m_dropPrefab = club.gameObject;
            carried.m_quality = 2;
            var inventory = _me.GetInventory();
            inventory.AddItem(carried);
            inventory.AddItem(Idol().gameObject, 3);
            gui.Show(null);

            gui.SetRecipe(IdolRow(gui), false);
            gui.OnCraftPressed();
            Host.World.Step();
            // Level 3 was made for two idols, then rolled down to 1.
            var made = inventory.GetItemAt(carried.m_gridPos.x, carried.m_gridPos.y);
            Assert.Equal(("QuavetoClub", 1, 1), (made.m_shared.m_name, made.m_quality, inventory.CountItems(Idol().m_itemData.m_shared.m_name)));
        }
    }
}

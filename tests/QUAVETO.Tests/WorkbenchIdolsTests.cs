using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The workbench's upgrade tab lists a second, idol entry for each carried piece of Meadows gear, while a wooden idol is carried.
    [Collection("mod")]
    public class WorkbenchIdolsTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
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
            InventoryGui.instance.m_craftTabChosen = true;
            InventoryGui.instance.m_availableRecipes.Clear();
            _me.GetInventory().RemoveItem("QuavetoClub", 5);
            _me.GetInventory().RemoveItem(Idol().m_itemData.m_shared.m_name, 5);
            ObjectDB.instance.m_recipes.Remove(_recipe);
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
        }

        // The game's wooden battle idol.
        private static ItemDrop Idol() => ObjectDB.instance.GetItemPrefab("Upgrader0Weapon").GetComponent<ItemDrop>();

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        [Fact]
        public void ACarriedMeadowsClubGetsAnIdolEntryOnlyWithTheIdolCarried()
        {
            var club = Made(new GameObject("QuavetoClub")).AddComponent<ItemDrop>();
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
            _me.GetInventory().AddItem(club.gameObject, 1);

            gui.UpdateRecipeList(new List<Recipe> { _recipe });
            Assert.Empty(gui.m_availableRecipes);
            _me.GetInventory().AddItem(Idol().gameObject, 3);
            gui.UpdateRecipeList(new List<Recipe> { _recipe });
            var entry = Assert.Single(gui.m_availableRecipes);
            Assert.Equal(("QuavetoClub", _recipe), (entry.ItemData.m_shared.m_name, entry.Recipe));
            Assert.False(bench.m_upgrader);
        }
    }
}

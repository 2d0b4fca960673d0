/*
 * Crafting from chests is checked against real chests. The constructor makes a test plank item and
 * a recipe that needs 10 of it, and gives the local player 2. Chest places the game's wood chest
 * near the player and fills it, and Pick lists the recipe in the open inventory window. Objects go
 * into _made and undo actions into _undo. Dispose takes the player's planks back and then empties
 * both, so each test starts from the same 2 held planks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [CraftFromChests]: crafting counts and spends what the usable chests near the player hold.
    [Collection("mod")]
    public class ChestCraftingTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Undo actions that Pick registers: take back the crafted bronze, drop the recipe, close
        /// and reset the window. TestWorld.Undo runs them in Dispose.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();
        private readonly ItemDrop _wood;
        private readonly Recipe _recipe;
        /// <summary>
        /// The player's position at construction. Chests are set out along world x from it, so the
        /// metres argument is their distance from this point.
        /// </summary>
        private readonly Vector3 _at;

        public ChestCraftingTests()
        {
            Started.Ensure();
            _at = Player.m_localPlayer.transform.position;
            _wood = Made(new GameObject("QuavetoTestPlank")).AddComponent<ItemDrop>();
            _wood.m_itemData.m_shared.m_name = "$item_quavetotestplank";
            _wood.m_itemData.m_shared.m_maxStackSize = 100;
            _recipe = ScriptableObject.CreateInstance<Recipe>();
            // 10 are needed against 2 held, so every test must find at least 8 in chests before
            // the recipe can be made.
            _recipe.m_resources = new[] { new Piece.Requirement { m_resItem = _wood, m_amount = 10 } };
            Player.m_localPlayer.GetInventory().AddItem(Planks(2));
        }

        public void Dispose()
        {
            // Removes up to 100 by name, far more than the 2 the player is given, so no planks are
            // left over for the next test.
            Player.m_localPlayer.GetInventory().RemoveItem(_wood.m_itemData.m_shared.m_name, 100, -1, false);
            TestWorld.Undo(_undo);
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
            // The chests counted are looked up again after half a second.
            Host.World.Step(30);
        }

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        private ItemDrop.ItemData Planks(int stack)
        {
            var item = _wood.m_itemData.Clone();
            // The clone carries the plank's shared data. The drop prefab points at the test
            // object, so the stack is known as that item.
            item.m_dropPrefab = _wood.gameObject;
            item.m_stack = stack;
            return item;
        }

        // A chest a player built this far away, holding this many planks.
        private Inventory Chest(float metres, int planks, Container.PrivacySetting privacy = Container.PrivacySetting.Public, long creator = 1L)
        {
            var go = Made(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), _at + new Vector3(metres, 0f, 0f), Quaternion.identity));
            // The creator is 1 by default. The usable-chest rule is tested with a private chest
            // whose creator is another id.
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
            var chest = go.GetComponent<Container>();
            chest.m_privacy = privacy;
            chest.GetInventory().AddItem(Planks(planks));
            // The counts are cached for half a second.
            Host.World.Step(30);
            return chest.GetInventory();
        }

        private static ConfigEntry<T> Setting<T>(string key) => TestWorld.Setting<T>("CraftFromChests", key);

        /// <summary>
        /// Asks the game whether the player meets the recipe's requirements. With the feature on,
        /// the count it checks includes the chests in range.
        /// </summary>
        private bool CanCraft() => Player.m_localPlayer.HaveRequirementItems(_recipe, false, 1);

        [Fact]
        public void RecipesCountTheUsableChestsInRange()
        {
            var crafting = Setting<bool>("Crafting");
            var kept = crafting.Value;
            try
            {
                // This chest is 60 m out, beyond the range, so its 50 planks must not count.
                Chest(60f, 50);
                // This chest is 5 m away but private and built by someone else, so it is not
                // usable. 2 held plus 0 stays under 10.
                Chest(5f, 50, Container.PrivacySetting.Private, creator: 987654321L);
                Assert.False(CanCraft());
                // 2 held plus these 8 makes exactly the 10 the recipe needs.
                Chest(5f, 8);
                Assert.True(CanCraft());
                crafting.Value = false;
                // Half a second at 60 frames, so the cached count is taken again with the setting
                // off.
                Host.World.Step(30);
                Assert.False(CanCraft());
            }
            finally
            {
                crafting.Value = kept;
            }
        }

        // The recipe makes an item of the game; the open window's craft tab lists it and the player picks it.
        private InventoryGui Pick()
        {
            var made = ObjectDB.instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>();
            // The recipe needs an output item to be listed. Bronze is one of the game's items, and
            // the piece crafted from it is removed again by the undo below.
            _recipe.m_item = made;
            _undo.Add(() => Player.m_localPlayer.GetInventory().RemoveItem(made.m_itemData.m_shared.m_name, 1));
            ObjectDB.instance.m_recipes.Add(_recipe);
            var gui = InventoryGui.instance;
            _undo.Add(() => { ObjectDB.instance.m_recipes.Remove(_recipe); gui.Hide(); gui.m_availableRecipes.Clear(); gui.SetRecipe(-1, false); });
            gui.Show(null);
            // FindIndex gives -1 if the window did not list the recipe. -1 is the same value the
            // undo uses to clear the pick.
            gui.SetRecipe(gui.m_availableRecipes.FindIndex(row => row.Recipe == _recipe), false);
            return gui;
        }

        [Fact]
        public void ARequirementsNameShowsTheCountHeldWithTheNearbyChests()
        {
            Chest(5f, 7);
            var gui = Pick();
            // One frame lets the window fill its requirement rows.
            Host.World.Step();
            // 2 held plus 7 in the chest gives the 9 shown after the name.
            Assert.EndsWith("<b><color=#7FE05A>(9)</color></b>", gui.m_recipeRequirementList[0].transform.Find("res_name").GetComponent<TMPro.TMP_Text>().text);
        }

        [Fact]
        public void CraftingTakesWhatTheInventoryLacksFromTheNearestChest()
        {
            var far = Chest(20f, 5);
            var near = Chest(5f, 12);
            // 10 are needed. The 2 held go first, and the missing 8 come from the 5 m chest,
            // taking it from 12 to 4. The 20 m chest keeps its 5.
            Pick().OnCraftPressed();
            Host.World.Step();
            Assert.Equal(0, Player.m_localPlayer.GetInventory().CountItems(_wood.m_itemData.m_shared.m_name, -1, true));
            Assert.Equal((4, 5), (near.CountItems(_wood.m_itemData.m_shared.m_name, -1, true), far.CountItems(_wood.m_itemData.m_shared.m_name, -1, true)));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The blood mage set: copies of the Ashlands mage pieces whose recipes cost more than the game's, each worn piece adding max eitr.
    [Collection("mod")]
    public class ArmorSetsTests : IDisposable
    {
        private static readonly string[] Sources = { "HelmetMage_Ashlands", "ArmorMageLegs_Ashlands", "ArmorMageChest_Ashlands" };
        private readonly List<Action> _undo = new List<Action>();
        private readonly List<Recipe> _recipes = new List<Recipe>();
        private readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();

        public ArmorSetsTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var item in _worn) Player.m_localPlayer.GetInventory().GetAllItems().Remove(item);
            foreach (var recipe in _recipes) ObjectDB.instance.m_recipes.Remove(recipe);
            TestWorld.Undo(_undo);
            Host.World.Step();
        }

        private static ConfigEntry<T> Setting<T>(string key) => TestWorld.Setting<T>("BloodMageArmor", key);

        // An item of the game, asleep under an inactive holder, known to ObjectDB.
        private ItemDrop Vanilla(string name) => TestWorld.Vanilla(_undo, name, typeof(ItemDrop)).GetComponent<ItemDrop>();

        [Fact]
        public void TheOwnRecipesCostTheGamesPlusTheExtraPercentRoundedUpWhileTheSetIsOn()
        {
            var silver = ObjectDB.instance.GetItemPrefab("QuavetoTestEitrSilver")?.GetComponent<ItemDrop>() ?? Vanilla("QuavetoTestEitrSilver");
            foreach (var name in Sources)
            {
                var source = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() ?? Vanilla(name);
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.m_item = source;
                recipe.m_resources = new[] { new Piece.Requirement { m_resItem = silver, m_amount = 10, m_amountPerLevel = 3 } };
                ObjectDB.instance.m_recipes.Add(recipe);
                _recipes.Add(recipe);
            }
            TestWorld.PrefabsAvailable();
            var enabled = Setting<bool>("Enabled");
            var extra = Setting<int>("CraftExtraPercent");
            int kept = extra.Value;
            try
            {
                extra.Value = 25;
                enabled.Value = true;
                var own = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == "QUAVETO_ArmorBloodMageChest" && r.m_enabled);
                Assert.Equal((13, 4), (own.m_resources[0].m_amount, own.m_resources[0].m_amountPerLevel));
                enabled.Value = false;
                Assert.False(own.m_enabled);
            }
            finally
            {
                enabled.Value = false;
                extra.Value = kept;
            }
        }

        [Fact]
        public void EachWornPieceAddsItsEitr()
        {
            var player = Player.m_localPlayer;
            Host.World.Step();
            float plain = player.GetMaxEitr();
            foreach (var token in new[] { "$item_quaveto_blood_helm", "$item_quaveto_blood_legs" })
            {
                var piece = new ItemDrop.ItemData { m_equipped = true };
                piece.m_shared.m_name = token;
                player.GetInventory().GetAllItems().Add(piece);
                _worn.Add(piece);
            }
            Host.World.Step();
            Assert.Equal(plain + 2 * Setting<float>("EitrPerPiece").Value, player.GetMaxEitr(), 3);
        }
    }
}

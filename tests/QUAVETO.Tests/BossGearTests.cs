using System;
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // The boss gear is made only by upgrading a dropped piece: its first level cannot be crafted.
    [Collection("mod")]
    public class BossGearTests
    {
        public BossGearTests() => Started.Ensure();

        [Fact]
        public void TheVenomCrossbowIsOnlyUpgradedNeverCrafted()
        {
            var crossbow = ObjectDB.instance.GetItemPrefab("QUAVETO_CrossbowVenom");
            var recipe = ObjectDB.instance.GetRecipe(crossbow.GetComponent<ItemDrop>().m_itemData);
            var player = Player.m_localPlayer;
            var forge = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("forge")).GetComponent<CraftingStation>();
            player.SetCraftingStation(forge);
            // At the forge with all that the first two levels ask.
            var inventory = player.GetInventory();
            var carried = recipe.m_resources
                .Select(r => inventory.AddItem(r.m_resItem.name, Math.Max(r.GetAmount(1), r.GetAmount(2)), 1, 0, 0L, "")).ToList();
            try
            {
                Assert.False(player.HaveRequirements(recipe, false, 1));
                Assert.True(player.HaveRequirements(recipe, false, 2));
            }
            finally
            {
                foreach (var item in carried) inventory.RemoveItem(item);
                player.SetCraftingStation(null);
                ZNetScene.instance.Destroy(forge.gameObject);
            }
        }
    }
}

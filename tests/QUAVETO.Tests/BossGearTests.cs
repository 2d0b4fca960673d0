using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The boss gear is made only by upgrading a dropped piece: its first level cannot be crafted.
    [Collection("mod")]
    public class BossGearTests
    {
        public BossGearTests() => Started.Ensure();

        // The donors of the gear, as the game has them; then the mod's registering.
        private static void Registered()
        {
            foreach (var donor in new[] { "CrossbowRipperNature", "MaceSilver", "CapeWolf", "HelmetRoot", "ArmorRootChest", "ArmorRootLegs" })
            {
                if (ObjectDB.instance.GetItemPrefab(donor) != null) continue;
                var item = new GameObject(donor);
                item.AddComponent<ItemDrop>();
                ObjectDB.instance.m_items.Add(item);
                ZNetScene.instance.m_prefabs.Add(item);
            }
            BossGear.Register();
        }

        [Fact]
        public void TheVenomCrossbowIsOnlyUpgradedNeverCrafted()
        {
            Registered();
            var crossbow = Jotunn.Managers.PrefabManager.Instance.GetPrefab("QUAVETO_CrossbowVenom");
            Assert.NotNull(crossbow);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = crossbow.GetComponent<ItemDrop>();
            var player = Player.m_localPlayer;
            Assert.False(player.HaveRequirements(recipe, false, 1));
            Assert.True(player.HaveRequirements(recipe, false, 2));
        }
    }
}

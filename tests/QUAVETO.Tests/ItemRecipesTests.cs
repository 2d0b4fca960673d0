/*
 * Reads the recipes that the game's ObjectDB holds for the mod's items and compares them with the
 * configured settings. Materials are compared as Prefab:Amount pairs against the comma-separated
 * setting strings, and the idol's prefab name is compared against the tier expected for it.
 * Nothing is changed, so no clean-up is needed.
 */
using System;
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // Once the start has put the items into the object database, each part's recipes hold what its settings give.
    [Collection("mod")]
    public class ItemRecipesTests
    {
        public ItemRecipesTests() => Started.Ensure();

        /// <summary>
        /// The recipe that makes the item data of the named prefab.
        /// </summary>
        private static Recipe RecipeOf(string prefab) =>
            ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData);

        // The materials the recipe makes its item of, as Prefab:Amount pairs.
        private static string[] Materials(Recipe recipe) => recipe.m_resources
            .Where(r => r.m_amount > 0 && !r.m_upgraderResource).Select(r => r.m_resItem.name + ":" + r.m_amount).ToArray();

        /// <summary>
        /// Splits on commas, trims, and drops blanks: "Wood:10, Stone:5," gives "Wood:10" and
        /// "Stone:5".
        /// </summary>
        private static string[] Pairs(string setting) => setting.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();

        // The forge idol of the recipe, flagged as the upgrader it is.
        private static string Idol(Recipe recipe) => recipe.m_resources.Single(r => r.m_upgraderResource).m_resItem.name;

        [Fact]
        public void AClassAmuletCostsItsFirstTiersMaterials()
        {
            // The spearman amulet follows the tier 0 materials, and the priest amulet the tier 1
            // ones.
            Assert.Equal(Pairs(TestWorld.Setting<string>("Abilities.Recipes", "Tier0Meadows").Value), Materials(RecipeOf("QUAVETO_ClassSpearman")));
            Assert.Equal(Pairs(TestWorld.Setting<string>("Abilities.Recipes", "Tier1Bronze").Value), Materials(RecipeOf("QUAVETO_ClassPriest")));
        }

        [Fact]
        public void MageRobesAndBeastArmorCostTheirSettingsMaterialsAndTheirTiersIdol()
        {
            var robe = RecipeOf("QUAVETO_MageRobeSwamp");
            Assert.Equal(Pairs(TestWorld.Setting<string>("MageRobes.Swamp", "RobeRecipe").Value), Materials(robe));
            Assert.Equal("Upgrader2Armor", Idol(robe));
            // Each of the donor's materials at RecipePercent, rounded up.
            float percent = TestWorld.Setting<float>("BeastArmor.BlackForest", "RecipePercent").Value;
            // For example, 3 of a material at 50 percent is 1.5, rounded up to 2.
            var donor = Materials(RecipeOf("HelmetBerserkerHood")).Select(p => p.Split(':'))
                .Select(p => p[0] + ":" + (int)Math.Ceiling(int.Parse(p[1]) * percent / 100f));
            var head = RecipeOf("QUAVETO_BeastHeadBlackForest");
            Assert.Equal(donor, Materials(head));
            Assert.Equal("Upgrader1Armor", Idol(head));
        }

        [Fact]
        public void TheStavesRecipesFollowTheirSwitchesAndTakeTheirForgeIdols()
        {
            Assert.Equal(TestWorld.Setting<bool>("NecromancyStaff", "Enabled").Value, RecipeOf("QUAVETO_StaffNecromancy").m_enabled);
            // Both the setting and the recipe are expected to be off here.
            Assert.False(RecipeOf("QUAVETO_StaffNecromancy").m_enabled);
            var dvergr = RecipeOf("QUAVETO_StaffDvergr");
            Assert.Equal("Upgrader5Weapon", Idol(dvergr));
            // The dvergr staff can be upgraded past level 4.
            Assert.True(dvergr.m_item.m_itemData.m_shared.m_maxQuality > 4);
            Assert.Equal("Upgrader5Weapon", Idol(RecipeOf("QUAVETO_StaffLaser")));
            Assert.Equal("Upgrader6Armor", Idol(RecipeOf("QUAVETO_HelmetCrossbowHeavy")));
        }
    }
}

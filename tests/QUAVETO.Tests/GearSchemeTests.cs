using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The one switch between the game's gear numbers and the mod's: crafted gear follows it at once, and back.
    [Collection("mod")]
    public class GearSchemeTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Recipe> _recipes = new List<Recipe>();

        public GearSchemeTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var recipe in _recipes) ObjectDB.instance.m_recipes.Remove(recipe);
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
        }

        // A crafted sword whose recipe costs an idol of the Black Forest.
        private ItemDrop.ItemData Sword()
        {
            var idol = ObjectDB.instance.GetItemPrefab("Upgrader1Weapon");
            var go = new GameObject("QuavetoTestSchemeSword");
            _made.Add(go);
            var item = go.AddComponent<ItemDrop>();
            var shared = item.m_itemData.m_shared;
            shared.m_name = "QuavetoTestSchemeSword";
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_skillType = Skills.SkillType.Swords;
            shared.m_damages.m_slash = 40f;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = item;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = idol.GetComponent<ItemDrop>() } };
            ObjectDB.instance.m_recipes.Add(recipe);
            _recipes.Add(recipe);
            return item.m_itemData;
        }

        [Fact]
        public void CraftedGearFollowsTheSchemeAtOnceAndComesBack()
        {
            var scheme = TestWorld.Setting<GearDamage>("Difficulty", "GearDamage");
            var kept = scheme.Value;
            var sword = Sword();
            // The tier lists, not the Auto curve, which has no reference items to go by here once a test put other items in the
            // object database.
            var curve = TestWorld.SetUntilDisposed("Balance.Gear", "Curve", GearCurve.Manual);
            try
            {
                scheme.Value = GearDamage.Vanilla;
                float vanilla = sword.m_shared.m_damages.m_slash;
                scheme.Value = GearDamage.Mod;
                Assert.NotEqual(vanilla, sword.m_shared.m_damages.m_slash);
                scheme.Value = GearDamage.Vanilla;
                Assert.Equal(vanilla, sword.m_shared.m_damages.m_slash, 3);
            }
            finally
            {
                scheme.Value = kept;
                curve.Dispose();
            }
        }
    }
}

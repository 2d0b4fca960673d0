/*
 * Checks how the mod limits Forge of Potential refinement and idol costs depending on the
 * GearDamage setting. Each test builds a throwaway sword recipe whose only resource is an upgrader
 * idol. It switches the scheme or the MaxLevelByTier list, then reads the result from the local
 * player's HaveRequirements or from the requirement's GetAmount. The constructor remembers the
 * scheme so that Dispose can restore it, and Dispose also destroys every GameObject the tests
 * made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The Forge of Potential: the refinement cap by the tier of the recipe's idol and the idols an attempt costs.
    [Collection("mod")]
    public class ForgeLimitsTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// This is the shared scheme setting and its value on entry. They are restored in Dispose
        /// because every test in the mod collection sees the same configuration.
        /// </summary>
        private readonly ConfigEntry<GearDamage> _scheme;
        private readonly GearDamage _kept;

        public ForgeLimitsTests()
        {
            Started.Ensure();
            _scheme = TestWorld.Setting<GearDamage>("Difficulty", "GearDamage");
            _kept = _scheme.Value;
        }

        public void Dispose()
        {
            _scheme.Value = _kept;
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
        }

        private ItemDrop Item(string name)
        {
            var go = new GameObject(name);
            _made.Add(go);
            return go.AddComponent<ItemDrop>();
        }

        // A sword whose upgrades take one idol of this name.
        private Recipe Refined(string idol, out Piece.Requirement requirement)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = Item("SwordTest");
            recipe.m_item.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // A fixed amount of one with no per-level increase means any change in the cap or cost
            // comes from the mod's handling of an upgrader resource.
            requirement = new Piece.Requirement { m_resItem = Item(idol), m_amount = 1, m_amountPerLevel = 0, m_upgraderResource = true };
            recipe.m_resources = new[] { requirement };
            return recipe;
        }

        [Fact]
        public void ModGearStopsAtTheCapOfTheIdolsTier()
        {
            var recipe = Refined("Upgrader2Weapon", out _);
            var player = Player.m_localPlayer;
            var caps = TestWorld.Setting<string>("ForgeOfPotential", "MaxLevelByTier");
            var kept = caps.Value;
            // With this list, the idol with 2 in its name allows quality 25 but not 26, which is
            // the third entry. Under the Vanilla scheme the same quality 26 passes, so the cap is
            // lifted there.
            caps.Value = "15, 20, 25, 30";
            try
            {
                _scheme.Value = GearDamage.Mod;
                Assert.True(player.HaveRequirements(recipe, false, 25, 1));
                Assert.False(player.HaveRequirements(recipe, false, 26, 1));
                _scheme.Value = GearDamage.Vanilla;
                Assert.True(player.HaveRequirements(recipe, false, 26, 1));
            }
            finally
            {
                caps.Value = kept;
            }
        }

        [Fact]
        public void TheDeepNorthIdolWithoutADigitTakesTheLastTiersCap()
        {
            var recipe = Refined("UpgraderGoldWeapon", out _);
            var caps = TestWorld.Setting<string>("ForgeOfPotential", "MaxLevelByTier");
            var kept = caps.Value;
            // An idol name with no digit falls to the last entry in the list, so quality 50 passes
            // and 51 fails.
            caps.Value = "15, 20, 25, 30, 35, 40, 45, 50";
            try
            {
                _scheme.Value = GearDamage.Mod;
                Assert.True(Player.m_localPlayer.HaveRequirements(recipe, false, 50, 1));
                Assert.False(Player.m_localPlayer.HaveRequirements(recipe, false, 51, 1));
            }
            finally
            {
                caps.Value = kept;
            }
        }

        [Fact]
        public void VanillaGearPaysMoreIdolsTheHigherTheLevel()
        {
            Refined("Upgrader3Weapon", out var idol);
            idol.m_amountPerLevel = 1;
            // A plain requirement with the same per-level count but no upgrader flag is the
            // baseline, so each ratio isolates the multiplier applied to the idol.
            var plain = new Piece.Requirement { m_resItem = idol.m_resItem, m_amount = 1, m_amountPerLevel = 1 };
            _scheme.Value = GearDamage.Vanilla;
            // 1:1, 11:2, 30:3 by default.
            Assert.Equal(plain.GetAmount(10), idol.GetAmount(10));
            Assert.Equal(2 * plain.GetAmount(15), idol.GetAmount(15));
            Assert.Equal(3 * plain.GetAmount(30), idol.GetAmount(30));
            _scheme.Value = GearDamage.Mod;
            // Under the Mod scheme the multiplier stays at one even at level 30.
            Assert.Equal(plain.GetAmount(30), idol.GetAmount(30));
        }
    }
}

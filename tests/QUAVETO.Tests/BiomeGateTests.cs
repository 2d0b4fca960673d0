/*
 * Builds a test sword with its own recipe, which costs one swamp-tier idol, and gives the player
 * ten idols. It then toggles the gate's private enabled setting to compare damage and upgrade
 * checks with the gate on and off. BiomeGate.Invalidate runs after the recipe is added and again
 * after it is removed, so the gate recomputes against the current recipe list. Dispose turns the
 * gate off, takes back the idols, clears both altar keys and removes the recipe before destroying
 * the sword.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The biome gates: gear of a biome whose boss trophy is not on the altar is weak, stays at level 1 and cannot be upgraded.
    [Collection("mod")]
    public class BiomeGateTests : IDisposable
    {
        private readonly GameObject _sword = new GameObject("QuavetoGateSword");
        private readonly Recipe _recipe = ScriptableObject.CreateInstance<Recipe>();
        private readonly ConfigEntry<bool> _enabled;

        public BiomeGateTests()
        {
            Started.Ensure();
            // The enabled entry is a private static field, reached by reflection so the test can
            // switch it.
            _enabled = Traverse.Create(typeof(BiomeGate)).Field<ConfigEntry<bool>>("_enabled").Value;
            var item = _sword.AddComponent<ItemDrop>();
            var shared = item.m_itemData.m_shared;
            shared.m_name = "QuavetoGateSword";
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // 40 slash plus 10 per level: with the gate off, level 1 hits for 40 and level 3 for
            // 60.
            shared.m_damages.m_slash = 40f;
            shared.m_damagesPerLevel.m_slash = 10f;
            // A swamp-tier idol in its recipe.
            var idol = ObjectDB.instance.GetItemPrefab("Upgrader2Weapon").GetComponent<ItemDrop>();
            // The idols an upgrade costs, so that only the gate can refuse it.
            Player.m_localPlayer.GetInventory().AddItem(idol.gameObject, 10);
            _recipe.m_item = item;
            _recipe.m_resources = new[] { new Piece.Requirement { m_resItem = idol, m_amount = 1 } };
            ObjectDB.instance.m_recipes.Add(_recipe);
            BiomeGate.Invalidate();
        }

        public void Dispose()
        {
            _enabled.Value = false;
            Player.m_localPlayer.GetInventory().RemoveItem(_recipe.m_resources[0].m_resItem.m_itemData.m_shared.m_name, 10);
            ZoneSystem.instance.RemoveGlobalKey("quaveto_altar_trophyeikthyr");
            ZoneSystem.instance.RemoveGlobalKey("quaveto_altar_trophytheelder");
            ObjectDB.instance.m_recipes.Remove(_recipe);
            BiomeGate.Invalidate();
            UnityEngine.Object.Destroy(_sword);
        }

        [Fact]
        public void ClosedGearHitsAtClosedPercentOfLevelOneUntilTheTrophiesHang()
        {
            var sword = _sword.GetComponent<ItemDrop>().m_itemData;
            _enabled.Value = false;
            float levelOne = sword.GetDamage(1, 0f).m_slash, levelThree = sword.GetDamage(3, 0f).m_slash;
            // With the gate off the level-2 upgrade is affordable, so a later refusal can only
            // come from the gate.
            Assert.True(Player.m_localPlayer.HaveRequirements(_recipe, false, 2));
            _enabled.Value = true;
            // While the gate is closed, level-3 damage is 10 percent of level-1 damage: 40 × 0.1 =
            // 4.
            Assert.Equal(levelOne * 0.1f, sword.GetDamage(3, 0f).m_slash, 3);
            Assert.False(Player.m_localPlayer.HaveRequirements(_recipe, false, 2));

            // Both altar keys are set before the gate is checked again.
            ZoneSystem.instance.SetGlobalKey("quaveto_altar_trophyeikthyr");
            ZoneSystem.instance.SetGlobalKey("quaveto_altar_trophytheelder");
            // Turning the gate off and on makes it read the new keys; after that, level 3 hits at
            // its full damage.
            _enabled.Value = false;
            _enabled.Value = true;
            Assert.Equal(levelThree, sword.GetDamage(3, 0f).m_slash, 3);
        }
    }
}

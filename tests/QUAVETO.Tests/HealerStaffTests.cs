/*
 * Checks the Staff of Healing's settings through the game's own attack path. Attack.Start with a
 * staff of a given quality yields the health percentage a cast costs. A real cast by the local
 * player must put the SE_QUAVETO_StaffHeal effect on a tamed ally and raise its health in steps.
 * Settings changed through TestWorld.Set and clean-up actions gather in _undo, created objects in
 * _made, and Dispose runs the first and destroys the second through TestWorld.UndoAndDestroy.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The Staff of Healing: each cast costs a percent of health that grows with the staff's level, up to MaxHealthCost; its heal
    // lands on an ally over its seconds.
    [Collection("mod")]
    public class HealerStaffTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();
        private readonly List<GameObject> _made = new List<GameObject>();

        public HealerStaffTests() => Started.Ensure();

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        /// <summary>
        /// Builds an item from the given shared data and quality, starts an attack with it, and
        /// reads the health percentage the start worked out.
        /// </summary>
        private static float CastCost(ItemDrop.ItemData.SharedData staff, int quality)
        {
            var attack = new Attack();
            attack.Start(Player.m_localPlayer, new ItemDrop.ItemData { m_shared = staff, m_quality = quality }, 0f);
            return attack.m_attackHealthPercentage;
        }

        [Fact]
        public void TheCastsHealthCostGrowsWithTheStaffsLevelUpToItsMost()
        {
            var staff = ObjectDB.instance.GetItemPrefab("QUAVETO_StaffHealing").GetComponent<ItemDrop>().m_itemData.m_shared;
            ConfigEntry<float> cost = Setting("HealthCost"), perLevel = Setting("HealthCostPerLevel"), most = Setting("MaxHealthCost");
            var kept = (cost.Value, perLevel.Value, most.Value);
            (cost.Value, perLevel.Value, most.Value) = (20f, 5f, 40f);
            try
            {
                // Quality 1 costs the base 20.
                Assert.Equal(20f, CastCost(staff, 1), 3);
                // Quality 3 costs 20 + 2 × 5 = 30.
                Assert.Equal(30f, CastCost(staff, 3), 3);
                // Quality 8 would cost 20 + 7 × 5 = 55, capped at 40.
                Assert.Equal(40f, CastCost(staff, 8), 3);
            }
            finally
            {
                (cost.Value, perLevel.Value, most.Value) = kept;
            }
        }

        [Fact]
        public void TheHealLandsOnAnAllyInTicksOverItsSeconds()
        {
            // A heal of 50, plus 25 per level, spread over 10 seconds.
            foreach (var (key, value) in new[] { ("Heal", 50f), ("HealPerLevel", 25f), ("HealSeconds", 10f) })
                _undo.Add(TestWorld.Set("HealerStaff", key, value));
            var player = Player.m_localPlayer;
            var ally = TestWorld.Creature("QuavetoTestAlly", player.transform.position + new Vector3(2f, 0f, 0f));
            _made.Add(ally.gameObject);
            // The Players faction and tamed state make the creature an ally of the player.
            ally.m_faction = Character.Faction.Players;
            ally.SetTamed(true);
            // With 300 maximum and 50 health, every tick has room to land.
            ally.SetMaxHealth(300f);
            ally.SetHealth(50f);
            // The status effect's hash, which is how the effect manager keys effects.
            int heal = "SE_QUAVETO_StaffHeal".GetStableHashCode();
            // The player casts the staff at quality 3 (a heal of 100); its circle reaches the ally standing near.
            var prefab = ObjectDB.instance.GetItemPrefab("QUAVETO_StaffHealing").GetComponent<ItemDrop>();
            var staff = prefab.m_itemData.Clone();
            (staff.m_dropPrefab, staff.m_quality) = (prefab.gameObject, 3);
            player.GetInventory().AddItem(staff);
            player.EquipItem(staff);
            // Clean-up registered before the cast, so it runs even if an assertion fails.
            _undo.Add(() => player.GetSEMan().RemoveStatusEffect(heal));
            _undo.Add(() => TestWorld.StopAndPutAway(new[] { staff }));
            Assert.True(player.StartAttack(null, false));
            // Waits up to 100 steps for the effect to reach the ally.
            for (int i = 0; i < 100 && !ally.GetSEMan().HaveStatusEffect(heal); i++) Host.World.Step();
            Assert.True(ally.GetSEMan().HaveStatusEffect(heal));
            // The dvergr healer's effect heals every 5 s: two ticks of 50 over the 10 s.
            Host.World.Step(240);
            // Still at 50 after 240 steps, so no tick has landed yet.
            Assert.Equal(50f, ally.GetHealth(), 3);
            Host.World.Step(20);
            // The first tick of 50 lands within the next 20 steps.
            Assert.Equal(100f, ally.GetHealth(), 3);
            Host.World.Step(300);
            // The second tick brings health to 150, and after it the effect has run out.
            Assert.Equal(150f, ally.GetHealth(), 3);
            Assert.False(ally.GetSEMan().HaveStatusEffect(heal));
        }

        /// <summary>
        /// Every setting these tests change is in the "HealerStaff" section.
        /// </summary>
        private static ConfigEntry<float> Setting(string key) => TestWorld.Setting<float>("HealerStaff", key);
    }
}

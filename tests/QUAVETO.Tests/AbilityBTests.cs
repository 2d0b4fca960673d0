/*
 * Tests run in the shared "mod" collection against one started world, and each test rolls back
 * everything it changes. The constructor takes a copy of the local player's custom data. Set
 * queues an undo action for every setting it changes, and Wear records every item it wields.
 * Dispose then puts the items away, replays the undo actions, puts back the data and steps once.
 * Use reads the amulet's adrenaline before and after the ability key, so each test can check both
 * the swing it started and what the swing cost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The swordsman's Blade Whirl, used from the amulet's ability key: a spin whose reach grows by rank, with two charges; the HUD shows
    // the ability bar while the amulet is worn.
    [Collection("mod")]
    public class AbilityBTests : IDisposable
    {
        /// <summary>
        /// Restore actions that TestWorld.Set returns; Dispose replays them through TestWorld.Undo.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();
        private readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Taken before any test writes, so ability ranks a test puts into the player's data are
        /// put back afterwards.
        /// </summary>
        private readonly Dictionary<string, string> _data;

        public AbilityBTests()
        {
            // The world must be started before Player.m_localPlayer can be read.
            Started.Ensure();
            _data = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
        }

        public void Dispose()
        {
            TestWorld.StopAndPutAway(_worn);
            TestWorld.Undo(_undo);
            TestWorld.PutBackData(_data);
            // Runs one more frame only after settings, items and data are all restored.
            Host.World.Step();
        }

        private void Set(string section, string key, object value) => _undo.Add(TestWorld.Set(section, key, value));

        private ItemDrop.ItemData Wear(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None)
        {
            var item = TestWorld.Wield(name, type, skill);
            _worn.Add(item);
            return item;
        }

        /// <summary>
        /// Parses with the invariant culture, so a stored "50" reads as 50 on any locale; a missing
        /// key throws.
        /// </summary>
        private static float Charge(ItemDrop.ItemData amulet) => float.Parse(amulet.m_customData["quaveto_adrenaline"], CultureInfo.InvariantCulture);

        // The second key of the swordsman's amulet, once the swing before has run its course: the swing it started, if any, and
        // the adrenaline it took.
        private static (Attack swing, float spent) Use(ItemDrop.ItemData amulet)
        {
            var player = Player.m_localPlayer;
            TestWorld.AttackRuns(player);
            var (before, charge) = (player.m_currentAttack, Charge(amulet));
            Abilities.TryUse(player, 1);
            // A reference comparison: an unchanged m_currentAttack reports null. The cost is the
            // drop in adrenaline, for example 50 to 40 gives 10.
            return (player.m_currentAttack != before ? player.m_currentAttack : null, charge - Charge(amulet));
        }

        [Fact]
        public void TheHudsUpdateShowsTheAbilityBarWhileTheAmuletIsWorn()
        {
            Set("Talents", "Enabled", false);
            var amulet = Wear("$item_quaveto_class_swordsman", ItemDrop.ItemData.ItemType.Utility);
            amulet.m_customData["quaveto_adrenaline"] = "50";
            Wear("$item_swordtest", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords);
            var bar = Traverse.Create(typeof(AbilityHud));
            // Harmony's Traverse reads AbilityHud's static _panel by name, fresh on every call.
            bool Shown() => bar.Field("_panel").GetValue<RectTransform>().gameObject.activeSelf;

            Host.World.Step();
            // One step is enough for the bar to appear, and its text shows the adrenaline set on
            // the amulet.
            Assert.Equal((true, "50"), (Shown(), bar.Field("_chargeText").GetValue<TMP_Text>().text));
            Player.m_localPlayer.UnequipItem(amulet);
            Host.World.Step();
            Assert.False(Shown());
        }

        [Fact]
        public void BladeWhirlReachesFartherByRankAndHasTwoCharges()
        {
            Set("Talents", "Enabled", false);
            // Rank 3 is two levels past the base rank, so the reach is 4 plus 2 times 0.5, which
            // is 5.
            Set("Abilities.Swordsman", "BladeWhirlRadius", 4f);
            Set("Abilities.Swordsman", "BladeWhirlRadiusPerRank", 0.5f);
            Set("Abilities.Swordsman", "BladeWhirlCost", 10f);
            var player = Player.m_localPlayer;
            // Two levels bought past the base rank.
            player.m_customData[Levels.KeyAbilities] = "quaveto_ab_bladewhirl:3";
            TestWorld.ReloadLevels();
            var amulet = Wear("$item_quaveto_class_swordsman", ItemDrop.ItemData.ItemType.Utility);
            amulet.m_customData["quaveto_adrenaline"] = "50";
            Wear("$item_swordtest", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords);

            var (spin, spent) = Use(amulet);
            Assert.Equal(360f, spin.m_attackAngle);
            Assert.Equal(5f, spin.m_attackRange, 3);
            Assert.Equal(10f, spent, 3);
            // The second use leaves 30 adrenaline and still swings.
            Assert.NotNull(Use(amulet).swing);
            // The third use starts nothing and takes nothing although 30 adrenaline is left, so
            // only the two charges limit it.
            Assert.Equal((null, 0f), Use(amulet));
        }
    }
}

/*
 * Checks the spearman's Polearm Sweep from key press through cooldown. The test sets the radius
 * and the cost, wears the class amulet holding 50 adrenaline and an atgeir, then presses the third
 * ability key. It checks the attack's shape and the charge left, runs the attack out and presses
 * again. Dispose puts the worn items away first and then runs the recorded setting undos.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The spearman's Polearm Sweep, used from the amulet's ability key: a swing all around for adrenaline.
    [Collection("mod")]
    public class PolearmSweepTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();
        /// <summary>
        /// Items equipped by this test, stopped and put away in Dispose.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();

        public PolearmSweepTests() => Started.Ensure();

        public void Dispose()
        {
            TestWorld.StopAndPutAway(_worn);
            TestWorld.Undo(_undo);
            // The final step lets the restored settings and the emptied equipment take effect
            // before the next test.
            Host.World.Step();
        }

        /// <summary>
        /// Every setting change records its own undo action.
        /// </summary>
        private void Set(string section, string key, object value) => _undo.Add(TestWorld.Set(section, key, value));

        private ItemDrop.ItemData Wear(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None)
        {
            var item = TestWorld.Wield(name, type, skill);
            _worn.Add(item);
            return item;
        }

        /// <summary>
        /// The adrenaline is stored on the amulet as invariant-culture text, so it is parsed the
        /// same way whatever the machine's culture.
        /// </summary>
        private static float Charge(ItemDrop.ItemData amulet) => float.Parse(amulet.m_customData["quaveto_adrenaline"], CultureInfo.InvariantCulture);

        [Fact]
        public void TheSweepSwingsAllAroundForItsAdrenalineAndThenCoolsDown()
        {
            // Talents are turned off, presumably so they cannot change the cost or radius being
            // checked.
            Set("Talents", "Enabled", false);
            Set("Abilities.Spearman", "PolearmSweepRadius", 6f);
            Set("Abilities.Spearman", "PolearmSweepCost", 20f);
            var amulet = Wear("$item_quaveto_class_spearman", ItemDrop.ItemData.ItemType.Utility);
            amulet.m_customData["quaveto_adrenaline"] = "50";
            Wear("$item_atgeirtest", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms);
            var player = Player.m_localPlayer;

            // The third key of the spearman's amulet, pressed for a frame.
            TestWorld.Press(TestWorld.Setting<KeyCode>("Abilities", "Key3").Value);
            // A full circle, with a reach equal to the configured radius.
            Assert.Equal(360f, player.m_currentAttack.m_attackAngle);
            Assert.Equal(6f, player.m_currentAttack.m_attackRange);
            // 50 minus the 20 cost leaves 30, written back as text.
            Assert.Equal("30", amulet.m_customData["quaveto_adrenaline"]);

            TestWorld.AttackRuns(player);
            // Enough adrenaline is left, but the sweep is cooling down.
            float left = Charge(amulet);
            TestWorld.Press(TestWorld.Setting<KeyCode>("Abilities", "Key3").Value);
            // A second press during the cooldown starts no attack. The charge is only required not
            // to fall, which allows any regeneration in the meantime.
            Assert.False(player.InAttack());
            Assert.True(Charge(amulet) >= left);
        }
    }
}

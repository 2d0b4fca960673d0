/*
 * Checks that Riposte turns blocks into parries and is paid for only once. The constructor copies
 * the player's custom data and block timer, and Dispose removes the status effect, restores the
 * timer and takes off the worn items while loading back the saved data. The test loads talent data
 * with Riposte on the first bar slot, wears the swordsman amulet with 100 adrenaline and a sword,
 * and compares blocks before and after using the ability.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xunit;

namespace QUAVETO.Tests
{
    // Riposte, cast from the swordsman's bar: for its seconds every block of the player is a parry, and it costs its adrenaline once.
    [Collection("mod")]
    public class RiposteTests : IDisposable
    {
        private readonly Dictionary<string, string> _data;
        private readonly float _blockTimer;
        private readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();

        public RiposteTests()
        {
            Started.Ensure();
            // A copy, so loading the test's talent data does not change the saved original.
            _data = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
            _blockTimer = Player.m_localPlayer.m_blockTimer;
        }

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            player.GetSEMan().RemoveStatusEffect("SE_QUAVETO_Riposte".GetStableHashCode(), true);
            player.m_blockTimer = _blockTimer;
            TestWorld.TakeOffAndLoad(_worn, _data);
        }

        private ItemDrop.ItemData Wear(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None)
        {
            var item = TestWorld.Wear(name, type, skill);
            _worn.Add(item);
            return item;
        }

        private static float Charge(ItemDrop.ItemData amulet) =>
            amulet.m_customData.TryGetValue("quaveto_adrenaline", out var text) ? float.Parse(text, CultureInfo.InvariantCulture) : 0f;

        [Fact]
        public void RiposteMakesEveryBlockAParryWhileItLastsForItsCostOnce()
        {
            var player = Player.m_localPlayer;
            // Riposte learned and put on the first slot of the bar.
            TestWorld.Load(new Dictionary<string, string>(_data) { ["quaveto_talents_Swordsman"] = "R0:1", ["quaveto_talentslots_Swordsman"] = "R0,," });
            var amulet = Wear("$item_quaveto_class_swordsman", ItemDrop.ItemData.ItemType.Trinket);
            amulet.m_customData["quaveto_adrenaline"] = "100";
            Wear("QuavetoTestSword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords);
            // The steps let the loaded talents and the equipment settle before the starting charge
            // is read.
            Host.World.Step(30);
            float charge = Charge(amulet);

            player.m_blockTimer = 0.6f;
            player.BlockAttack(new HitData(), null);
            // Without Riposte, the block leaves the timer unchanged.
            Assert.Equal(0.6f, player.m_blockTimer);

            Abilities.TryUse(player, 0);
            player.BlockAttack(new HitData(), null);
            // With Riposte active, the same block resets the timer to zero.
            Assert.Equal(0f, player.m_blockTimer);
            Abilities.TryUse(player, 0);
            // The second use while the effect is still running costs nothing more, so the charge
            // is lower by a single cost of 40.
            Assert.Equal(charge - 40f, Charge(amulet), 3);
        }
    }
}

/*
 * Tests the Stunning Arrow by giving the shared local player a bare sword and bow, activating the
 * ability and reading the damage multiplier of attacks started directly on the bow. Each carried
 * item is recorded so Dispose can take it off and out of the inventory and clear the ability's
 * status effect, leaving the player as other tests expect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // The Stunning Arrow, a prepared shot: it takes the bow from the bag, waits for a fully drawn shot and makes it its share stronger, then gives the sword back.
    [Collection("mod")]
    public class StunningArrowTests : IDisposable
    {
        /// <summary>
        /// Every item Carry makes, in order, for Dispose to unequip and remove.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

        public StunningArrowTests() => Started.Ensure();

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            // Clears the prepared shot by its hashed effect name, in case a failed assert left it
            // waiting.
            player.GetSEMan().RemoveStatusEffect("SE_QUAVETO_StunningArrow".GetStableHashCode(), true);
            foreach (var item in _items)
            {
                player.UnequipItem(item);
                player.GetInventory().GetAllItems().Remove(item);
            }
        }

        private ItemDrop.ItemData Carry(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_skillType = skill;
            // Added to the inventory's list directly and not equipped here.
            Player.m_localPlayer.GetInventory().GetAllItems().Add(item);
            _items.Add(item);
            return item;
        }

        // The player looses an arrow drawn this far; the shot's damage multiplier.
        private static float Shoot(ItemDrop.ItemData bow, float draw)
        {
            var attack = new Attack();
            // The multiplier only means something if the attack really started.
            Assert.True(attack.Start(Player.m_localPlayer, bow, draw));
            return attack.m_damageMultiplier;
        }

        [Fact]
        public void TheNextFullyDrawnShotIsItsShareStrongerAndTheSwordComesBack()
        {
            var player = Player.m_localPlayer;
            var sword = Carry("QuavetoTestSword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords);
            player.EquipItem(sword);
            var bow = Carry("QuavetoTestBow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows);
            // Single throws unless exactly one StunningArrow stands in all the class pools.
            var stunning = Abilities.Classes.SelectMany(c => c.Pool).OfType<StunningArrow>().Single();
            var share = TestWorld.Setting<float>("Abilities.Swordsman", "StunningArrowDamage");
            // Kept so the finally block puts the setting back even when an assert fails.
            float kept = share.Value;
            try
            {
                // With a share of 1 the prepared shot is no stronger, so the full shot taken here
                // gives the plain multiplier to compare against.
                share.Value = 1f;
                Assert.True(stunning.Activate(player));
                Assert.Same(bow, player.RightItem);
                Assert.Equal(1f, Shoot(bow, 0.5f));
                float plain = Shoot(bow, 1f);
                Assert.Equal(1f, Shoot(bow, 1f));

                // Now the prepared full shot must be three times plain, e.g. 1 becomes 3.
                share.Value = 3f;
                Assert.True(stunning.Activate(player));
                Assert.Equal(plain * 3f, Shoot(bow, 1f), 3);
                // Half a second after the shot the melee weapon is back in hand.
                Host.World.Step(30);
                Assert.Same(sword, player.RightItem);
            }
            finally
            {
                share.Value = kept;
            }
        }
    }
}

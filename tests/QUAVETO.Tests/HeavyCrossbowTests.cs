/*
 * Equips a bare bow item named as the heavy crossbow and, with GroundOnly on, checks StartAttack
 * against the player's private m_onGround flag, which is set through reflection. A primary attack
 * fails in the air and succeeds on the ground, while a secondary one succeeds either way. The
 * finally puts back the flag, the current attack, the equipment, and the setting.
 */
using System.Reflection;
using Xunit;

namespace QUAVETO.Tests
{
    // The heavy crossbow fires only from the ground.
    [Collection("mod")]
    public class HeavyCrossbowTests
    {
        public HeavyCrossbowTests() => Started.Ensure();

        /// <summary>
        /// m_onGround is private, so it is read and written through this reflected field.
        /// </summary>
        private static readonly FieldInfo OnGround = typeof(Character).GetField("m_onGround", BindingFlags.NonPublic | BindingFlags.Instance);

        [Fact]
        public void TheHeavyCrossbowShootsOnlyFromTheGround()
        {
            var player = Player.m_localPlayer;
            var entry = TestWorld.Setting<bool>("HeavyCrossbow", "GroundOnly");
            var kept = entry.Value;
            var crossbow = new ItemDrop.ItemData();
            crossbow.m_shared.m_name = "$item_quaveto_crossbowheavy";
            crossbow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            player.EquipItem(crossbow);
            try
            {
                entry.Value = true;
                OnGround.SetValue(player, false);
                // In the air, the primary attack is refused.
                Assert.False(player.StartAttack(null, false));
                // A secondary attack is never held back.
                Assert.True(player.StartAttack(null, true));
                TestWorld.AttackRuns(player);
                OnGround.SetValue(player, true);
                Assert.True(player.StartAttack(null, false));
            }
            finally
            {
                OnGround.SetValue(player, true);
                // Clearing the current attack leaves the player without an attack begun by the
                // test.
                player.m_currentAttack = null;
                player.UnequipItem(crossbow);
                entry.Value = kept;
            }
        }
    }
}

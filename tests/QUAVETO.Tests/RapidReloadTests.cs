using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // The crossbowman's Barrage: a loaded crossbow on cast, shots at least the interval apart that leave it loaded, and the last shot ends it.
    [Collection("mod")]
    public class RapidReloadTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();

        public RapidReloadTests() => Started.Ensure();

        public void Dispose() => TestWorld.Undo(_undo);

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("Abilities.Crossbowman", key, value));

        // One shot as the player fires it: the attack starts, the bolt leaves, the attack runs its course.
        private static bool Shoot(Player player)
        {
            if (!player.StartAttack(null, false)) return false;
            player.ResetLoadedWeapon();
            TestWorld.AttackRuns(player);
            return true;
        }

        [Fact]
        public void BarrageKeepsTheCrossbowLoadedForItsShotsAtTheirPace()
        {
            Set("RapidReloadShots", 2);
            Set("RapidReloadShotInterval", 0.75f);
            var player = Player.m_localPlayer;
            var crossbow = new ItemDrop.ItemData();
            crossbow.m_shared.m_skillType = Skills.SkillType.Crossbows;
            crossbow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            crossbow.m_shared.m_attack.m_requiresReload = true;
            player.EquipItem(crossbow);
            var barrage = Abilities.Classes.SelectMany(c => c.Pool).OfType<RapidReload>().Single();
            _undo.Add(() =>
            {
                barrage.Stop(player);
                player.ResetLoadedWeapon();
                player.UnequipItem(crossbow);
            });

            Assert.True(barrage.Activate(player));
            Assert.True(player.IsWeaponLoaded());
            Assert.True(Shoot(player));
            Assert.True(player.IsWeaponLoaded());
            // Too soon after the last shot.
            Assert.False(Shoot(player));

            Host.World.Step(40);
            Assert.True(Shoot(player));
            // The last shot: the crossbow reloads as usual and Barrage is over.
            Assert.False(player.IsWeaponLoaded());
            Assert.False(player.GetSEMan().HaveStatusEffect("SE_QUAVETO_RapidReload".GetStableHashCode()));
        }
    }
}

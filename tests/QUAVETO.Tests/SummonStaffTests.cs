/*
 * Checks that each cast of the mod's necromancy staff raises one summon, and that the oldest
 * summons are sent away once the living cap is passed. The constructor equips the local player
 * with a quality 2 copy of the staff. Cast fires the staff and picks out the one new character.
 * Dispose puts the staff away, restores the player name and destroys every summon kept in _made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Summons]: a necromancy staff's cast raises a summon; the living cap of its summons, by the owner's staff quality and MaxPerStaff.
    [Collection("mod")]
    public class SummonStaffTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly ItemDrop.ItemData _staff;
        private readonly string _name;

        public SummonStaffTests()
        {
            Started.Ensure();
            _name = Player.m_localPlayer.GetPlayerName();
            // An empty player name is replaced through the private field with a fixed one; Dispose
            // writes the kept name back either way.
            if (string.IsNullOrEmpty(_name)) Traverse.Create(Player.m_localPlayer).Field("m_playerName").SetValue("Tester");
            // The owner takes up the mod's necromancy staff at quality 2.
            var staff = ObjectDB.instance.GetItemPrefab(SummonStaff.NecroStaff).GetComponent<ItemDrop>();
            // Quality and drop prefab are set on a clone, so the prefab's own item data stays as
            // it was.
            _staff = staff.m_itemData.Clone();
            (_staff.m_dropPrefab, _staff.m_quality) = (staff.gameObject, 2);
            Player.m_localPlayer.GetInventory().AddItem(_staff);
            Player.m_localPlayer.EquipItem(_staff);
        }

        public void Dispose()
        {
            TestWorld.StopAndPutAway(new[] { _staff });
            Traverse.Create(Player.m_localPlayer).Field("m_playerName").SetValue(_name);
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        // The owner casts the staff; the summon it raised.
        private Character Cast()
        {
            var player = Player.m_localPlayer;
            var before = Character.GetAllCharacters().ToList();
            Assert.True(player.StartAttack(null, false));
            TestWorld.AttackRuns(player);
            // Single throws unless the cast added exactly one character, so a cast that raises
            // none or two stops the test here.
            var raised = Character.GetAllCharacters().Except(before).Single();
            _made.Add(raised.gameObject);
            return raised;
        }

        [Fact]
        public void ANewSummonSendsTheOldestBeyondTheStaffsCapAway()
        {
            var max = TestWorld.Setting<int>("Summons", "MaxPerStaff");
            var kept = max.Value;
            try
            {
                max.Value = 8;
                // Quality 2 at one summon a quality.
                var summons = new[] { Cast(), Cast(), Cast() };
                Host.World.Step();
                // With a cap of 2, the third cast sends the first summon away. After a step, its
                // destroyed object compares equal to null, which gives false, true, true.
                Assert.Equal(new[] { false, true, true }, summons.Select(s => s != null));

                max.Value = 1;
                var last = Cast();
                Host.World.Step();
                // MaxPerStaff 1 now caps below quality 2, so the fourth cast leaves only itself
                // and both earlier survivors go.
                Assert.Equal(new[] { false, false, true }, summons.Skip(1).Append(last).Select(s => s != null));
            }
            finally
            {
                // The setting is put back in finally, so it is restored even when an assert fails.
                max.Value = kept;
            }
        }
    }
}

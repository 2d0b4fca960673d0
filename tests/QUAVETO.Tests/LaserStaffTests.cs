/*
 * Checks that the Fire Ray Staff's primary attack starts a MageCast pulse and that a staff at zero
 * durability starts nothing. The test equips a clone of the staff prefab, fills eitr and flips
 * durability. It registers undo steps so Dispose can restore eitr, cancel any charge and put the
 * staff away.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The Fire Ray Staff: its primary attack charges a pulse in place of the game's attack, and a broken staff charges none.
    [Collection("mod")]
    public class LaserStaffTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();

        public LaserStaffTests() => Started.Ensure();

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, new GameObject[0]);

        [Fact]
        public void AWholeStaffChargesItsPulseAndABrokenOneDoesNot()
        {
            var player = Player.m_localPlayer;
            var prefab = ObjectDB.instance.GetItemPrefab(LaserStaff.Prefab).GetComponent<ItemDrop>();
            var staff = prefab.m_itemData.Clone();
            staff.m_dropPrefab = prefab.gameObject;
            player.GetInventory().AddItem(staff);
            player.EquipItem(staff);
            var eitr = Traverse.Create(player).Field<float>("m_eitr");
            float kept = eitr.Value;
            // A large eitr pool keeps a lack of it from being the reason an attack fails.
            eitr.Value = 1000f;
            _undo.Add(() => eitr.Value = kept);
            _undo.Add(() =>
            {
                if (MageCast.Busy(player)) MageCast.Cancel();
                TestWorld.StopAndPutAway(new[] { staff });
            });

            // At zero durability StartAttack must refuse and leave MageCast idle. At 50 it
            // succeeds and the pulse is charging.
            staff.m_durability = 0f;
            Assert.False(player.StartAttack(null, false));
            Assert.False(MageCast.Busy(player));
            staff.m_durability = 50f;
            Assert.True(player.StartAttack(null, false));
            Assert.True(MageCast.Busy(player));
        }
    }
}

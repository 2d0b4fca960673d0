using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Summons]: the living cap of a staff's summons, by the owner's staff quality and MaxPerStaff.
    [Collection("mod")]
    public class SummonStaffTests : IDisposable
    {
        private static readonly Vector3 Far = new Vector3(7000f, 40f, 7000f);
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly ItemDrop.ItemData _staff = new ItemDrop.ItemData();
        private readonly string _name;

        public SummonStaffTests()
        {
            Started.Ensure();
            // The owner carries a necromancy staff of quality 2.
            _staff.m_shared.m_name = "$item_quaveto_necromancy";
            _staff.m_quality = 2;
            Player.m_localPlayer.GetInventory().GetAllItems().Add(_staff);
            _name = Player.m_localPlayer.GetPlayerName();
            if (string.IsNullOrEmpty(_name)) Traverse.Create(Player.m_localPlayer).Field("m_playerName").SetValue("Tester");
        }

        public void Dispose()
        {
            Player.m_localPlayer.GetInventory().GetAllItems().Remove(_staff);
            Traverse.Create(Player.m_localPlayer).Field("m_playerName").SetValue(_name);
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        // A summon of the staff following its owner, raised this many minutes ago.
        private Character Summon(int minutesAgo)
        {
            var go = new GameObject("QUAVETO_CharredSwordsman(Clone)");
            go.transform.position = Far;
            var view = go.AddComponent<ZNetView>();
            view.GetZDO().Set(ZDOVars.s_follow, Player.m_localPlayer.GetPlayerName());
            go.AddComponent<MonsterAI>().m_spawnTime = DateTime.Now - TimeSpan.FromMinutes(minutesAgo);
            var creature = go.AddComponent<Humanoid>();
            creature.SetTamed(true);
            go.AddComponent<Tameable>();
            _made.Add(go);
            return creature;
        }

        [Fact]
        public void ANewSummonSendsTheOldestBeyondTheStaffsCapAway()
        {
            var max = TestWorld.Setting<int>("Summons", "MaxPerStaff");
            var kept = max.Value;
            try
            {
                max.Value = 8;
                var summons = new[] { Summon(30), Summon(20), Summon(10), Summon(0) };
                Host.World.Step();
                // Quality 2 at one summon a quality.
                summons[3].GetComponent<Tameable>().UnsummonMaxInstances(10);
                Host.World.Step();
                Assert.Equal(new[] { false, false, true, true }, summons.Select(s => s != null));

                max.Value = 1;
                summons[3].GetComponent<Tameable>().UnsummonMaxInstances(10);
                Host.World.Step();
                Assert.Equal(new[] { false, true }, summons.Skip(2).Select(s => s != null));
            }
            finally
            {
                max.Value = kept;
            }
        }
    }
}

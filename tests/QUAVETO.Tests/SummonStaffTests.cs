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
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly ItemDrop.ItemData _staff;
        private readonly string _name;

        public SummonStaffTests()
        {
            Started.Ensure();
            _name = Player.m_localPlayer.GetPlayerName();
            if (string.IsNullOrEmpty(_name)) Traverse.Create(Player.m_localPlayer).Field("m_playerName").SetValue("Tester");
            // The owner holds a necromancy staff of quality 2, whose cast raises a charred swordsman that follows its caster.
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            _made.Add(holder);
            var swordsman = new GameObject("QUAVETO_CharredSwordsman");
            swordsman.transform.SetParent(holder.transform);
            swordsman.AddComponent<ZNetView>();
            swordsman.AddComponent<MonsterAI>();
            swordsman.AddComponent<Humanoid>().m_tamed = true;
            swordsman.AddComponent<Tameable>();
            var spawner = new GameObject("QUAVETO_StaffNecromancy_spawn");
            spawner.transform.SetParent(holder.transform);
            var spawn = spawner.AddComponent<SpawnAbility>();
            (spawn.m_spawnPrefab, spawn.m_commandOnSpawn, spawn.m_setMaxInstancesFromWeaponLevel) = (new[] { swordsman }, true, true);
            _staff = TestWorld.Wield("$item_quaveto_necromancy", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic);
            _staff.m_quality = 2;
            (_staff.m_shared.m_attack.m_attackType, _staff.m_shared.m_attack.m_attackProjectile) = (Attack.AttackType.Projectile, spawner);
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
                Assert.Equal(new[] { false, true, true }, summons.Select(s => s != null));

                max.Value = 1;
                var last = Cast();
                Host.World.Step();
                Assert.Equal(new[] { false, false, true }, summons.Skip(1).Append(last).Select(s => s != null));
            }
            finally
            {
                max.Value = kept;
            }
        }
    }
}

/*
 * Places deposits through TestWorld.Deposit, mines every piece of each with a strong pickaxe hit,
 * and checks whether the rock object stays. A copper rock stays, with a due time stored in its
 * ZDO, while a scrap pile is destroyed as usual. Everything made, drops included, goes into one
 * list that Dispose destroys. The day settings are put back in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Mined-out ore deposits of the listed ores stay as empty rocks with a time to grow back.
    [Collection("mod")]
    public class MineRegrowTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public MineRegrowTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        // Every piece mined out; what it drops is cleared away.
        private void MineOut(MineRock5 rock, Collider[] pieces)
        {
            // The drops already in the scene are remembered, so only the ones this mining made go
            // into the list for removal.
            var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
            foreach (var piece in pieces)
                rock.Damage(new HitData { m_damage = { m_pickaxe = 100f }, m_hitCollider = piece, m_toolTier = 4 });
            _made.AddRange(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => !before.Contains(d)).Select(d => d.gameObject));
            Host.World.Step();
        }

        [Fact]
        public void ListedOreDepositsWaitTheirDaysOthersGo()
        {
            var min = TestWorld.Setting<int>("MineRegrow", "MinDays");
            var max = TestWorld.Setting<int>("MineRegrow", "MaxDays");
            var kept = (min.Value, max.Value);
            min.Value = 2;
            max.Value = 3;
            try
            {
                var copper = TestWorld.Deposit("rock4_copper", new Vector3(0f, 0f, 40f), _made, out var pieces);
                var zdo = copper.GetComponent<ZNetView>().GetZDO();
                double now = ZNet.instance.GetTimeSeconds();
                MineOut(copper, pieces);
                // This is Unity's null check: a destroyed rock would compare equal to null, so
                // passing means the copper rock was kept.
                Assert.True(copper != null);
                long day = EnvMan.instance.m_dayLengthSec;
                // With MinDays 2 and MaxDays 3, the due time lies between now plus two day lengths
                // and now plus three, with one second of slack at each end.
                Assert.InRange(zdo.GetLong(MineRegrow.ZdoDue, 0L), (long)now + 2 * day - 1, (long)now + 3 * day + 1);

                // The muddy scrap pile's iron scrap is not listed.
                var pile = TestWorld.Deposit("mudpile", new Vector3(0f, 0f, 40f), _made, out pieces);
                MineOut(pile, pieces);
                Assert.True(pile == null);
            }
            finally
            {
                (min.Value, max.Value) = kept;
            }
        }
    }
}

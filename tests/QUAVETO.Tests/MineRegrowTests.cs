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

        // A one-piece deposit that drops this item.
        private MineRock5 Deposit(string drop, out Collider piece)
        {
            var item = new GameObject(drop);
            item.SetActive(false);
            item.AddComponent<ItemDrop>();
            _made.Add(item);
            var go = new GameObject("rock");
            go.SetActive(false);
            _made.Add(go);
            go.transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 0f, 40f);
            go.AddComponent<ZNetView>();
            var child = new GameObject("piece");
            child.transform.SetParent(go.transform, false);
            piece = child.AddComponent<BoxCollider>();
            var rock = go.AddComponent<MineRock5>();
            rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            go.SetActive(true);
            return rock;
        }

        private static void Mine(MineRock5 rock, Collider piece) =>
            rock.Damage(new HitData { m_damage = { m_pickaxe = 100f }, m_hitCollider = piece, m_toolTier = 4 });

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
                var copper = Deposit("CopperOre", out var piece);
                var zdo = copper.GetComponent<ZNetView>().GetZDO();
                double now = ZNet.instance.GetTimeSeconds();
                Mine(copper, piece);
                Host.World.Step();
                Assert.True(copper != null);
                long day = EnvMan.instance.m_dayLengthSec;
                Assert.InRange(zdo.GetLong(MineRegrow.ZdoDue, 0L), (long)now + 2 * day - 1, (long)now + 3 * day + 1);

                var flint = Deposit("Flint", out piece);
                Mine(flint, piece);
                Host.World.Step();
                Assert.True(flint == null);
            }
            finally
            {
                (min.Value, max.Value) = kept;
            }
        }
    }
}

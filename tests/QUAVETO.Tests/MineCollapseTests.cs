using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Ore deposits that break into pieces collapse once a share of the pieces is mined.
    [Collection("mod")]
    public class MineCollapseTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public MineCollapseTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (drop.name.StartsWith("CopperOre")) _made.Add(drop.gameObject);
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        // The game's copper deposit of four pieces, each dropping its ore.
        private MineRock5 Deposit(out Collider[] pieces)
        {
            var rock = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("rock4_copper"),
                Player.m_localPlayer.transform.position + new Vector3(30f, 0f, 0f), Quaternion.identity).GetComponent<MineRock5>();
            _made.Add(rock.gameObject);
            pieces = rock.GetComponentsInChildren<Collider>();
            return rock;
        }

        private static void Mine(MineRock5 rock, Collider piece) =>
            rock.Damage(new HitData { m_damage = { m_pickaxe = 100f }, m_hitCollider = piece, m_toolTier = 4 });

        private static int Dropped(string ore) =>
            UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.name.StartsWith(ore)).Sum(d => d.m_itemData.m_stack);

        [Fact]
        public void HalfTheDepositMinedDropsTheRestAtOnce()
        {
            var percent = TestWorld.Setting<int>("MineCollapse", "Percent");
            var kept = percent.Value;
            percent.Value = 50;
            // A mined-out deposit is not kept to grow back.
            using var regrow = TestWorld.SetUntilDisposed("MineRegrow", "Enabled", false);
            try
            {
                var rock = Deposit(out var pieces);
                Mine(rock, pieces[0]);
                Assert.Equal(0, Dropped("CopperOre"));
                Mine(rock, pieces[1]);
                // The two pieces still standing fall together as one stack and the deposit is gone.
                Assert.Equal(2, Dropped("CopperOre"));
                Host.World.Step();
                Assert.True(rock == null);
            }
            finally
            {
                percent.Value = kept;
            }
        }
    }
}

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
                if (drop.name.StartsWith("TestOre")) _made.Add(drop.gameObject);
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        // A deposit of four pieces that drops this ore, one piece each.
        private MineRock5 Deposit(string ore, out Collider[] pieces) =>
            TestWorld.FourPieceRock("rock_copper", Player.m_localPlayer.transform.position + new Vector3(30f, 0f, 0f), ore, 50, 10f, _made, out pieces);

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
            try
            {
                var rock = Deposit("TestOreCopper", out var pieces);
                Mine(rock, pieces[0]);
                Assert.Equal(0, Dropped("TestOreCopper"));
                Mine(rock, pieces[1]);
                // The two pieces still standing fall together as one stack and the deposit is gone.
                Assert.Equal(2, Dropped("TestOreCopper"));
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

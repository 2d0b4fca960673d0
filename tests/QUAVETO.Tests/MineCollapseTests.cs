/*
 * Checks that once half of a copper deposit is mined, the rest of it falls at once. Mine hits one
 * piece, Dropped counts the ore on the ground, and Dispose gathers those drops with the made
 * objects so none carry into the next test.
 */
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
            // Ore drops are not in _made, so they are found by name and destroyed with the rest.
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (drop.name.StartsWith("CopperOre")) _made.Add(drop.gameObject);
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private static void Mine(MineRock5 rock, Collider piece) =>
            rock.Damage(new HitData { m_damage = { m_pickaxe = 100f }, m_hitCollider = piece, m_toolTier = 4 });

        /// <summary>
        /// Adds up stack sizes rather than drop objects, so one stack of two counts as 2.
        /// </summary>
        private static int Dropped(string ore) =>
            UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.name.StartsWith(ore)).Sum(d => d.m_itemData.m_stack);

        [Fact]
        public void HalfTheDepositMinedDropsTheRestAtOnce()
        {
            var percent = TestWorld.Setting<int>("MineCollapse", "Percent");
            var kept = percent.Value;
            // Set before any mining; the finally puts the old value back.
            percent.Value = 50;
            // A mined-out deposit is not kept to grow back.
            using var regrow = TestWorld.SetUntilDisposed("MineRegrow", "Enabled", false);
            try
            {
                var rock = TestWorld.Deposit("rock4_copper", new Vector3(30f, 0f, 0f), _made, out var pieces);
                Mine(rock, pieces[0]);
                Assert.Equal(0, Dropped("CopperOre"));
                Mine(rock, pieces[1]);
                // The two pieces still standing fall together as one stack and the deposit is gone.
                Assert.Equal(2, Dropped("CopperOre"));
                // Unity destroys objects at the end of a frame, so a step must pass before the
                // rock compares equal to null.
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

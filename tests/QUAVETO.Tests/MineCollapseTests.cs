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
        private MineRock5 Deposit(string ore, out Collider[] pieces)
        {
            // The item prefab, asleep under an inactive holder as the game keeps it.
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            _made.Add(holder);
            var item = new GameObject(ore);
            item.transform.SetParent(holder.transform);
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 50;
            var go = new GameObject("rock_copper");
            go.SetActive(false);
            _made.Add(go);
            go.transform.position = Player.m_localPlayer.transform.position + new Vector3(30f, 0f, 0f);
            go.AddComponent<ZNetView>();
            pieces = new Collider[4];
            for (int i = 0; i < 4; i++)
            {
                var piece = new GameObject("piece" + i);
                piece.transform.SetParent(go.transform, false);
                pieces[i] = piece.AddComponent<BoxCollider>();
            }
            var rock = go.AddComponent<MineRock5>();
            rock.m_health = 10f;
            rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            go.SetActive(true);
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

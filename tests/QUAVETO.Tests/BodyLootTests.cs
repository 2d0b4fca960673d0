using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The remains of a starred creature carry its level, and what is mined from them follows the star loot multiplier.
    [Collection("mod")]
    public class BodyLootTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public BodyLootTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (drop.name.StartsWith("LootOre")) _made.Add(drop.gameObject);
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        // A frozen body of four pieces that drops one ore a piece, made as the creature dies.
        private MineRock5 Remains(Vector3 at, out Collider[] pieces) =>
            TestWorld.FourPieceRock("ice_troll_remains", at, "LootOre", 100, 2f, _made, out pieces);

        private static int Dropped() =>
            UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name.StartsWith("LootOre")).Sum(d => d.m_itemData.m_stack);

        [Fact]
        public void RemainsOfAStarredCreatureGiveMoreOre()
        {
            var troll = TestWorld.Creature("IceTroll", Player.m_localPlayer.transform.position + new Vector3(-30f, 0f, 0f));
            _made.Add(troll.gameObject);
            Plugin.SetRolledLevel(troll, 6);
            MineRock5 remains = null;
            Collider[] pieces = null;
            troll.m_onDeath = () => remains = Remains(troll.transform.position, out pieces);
            troll.ApplyDamage(new HitData { m_damage = { m_damage = 1e6f } }, false, false, HitData.DamageModifier.Normal);

            Assert.Equal(6, remains.GetComponent<ZNetView>().GetZDO().GetInt("quaveto_lootLevel", 0));
            remains.Damage(new HitData { m_damage = { m_pickaxe = 1e4f }, m_hitCollider = pieces[0], m_toolTier = 4 });
            remains.Damage(new HitData { m_damage = { m_pickaxe = 1e4f }, m_hitCollider = pieces[1], m_toolTier = 4 });
            // The two pieces left collapse; unstarred they give two ore.
            Assert.True(Dropped() > 2);
        }
    }
}

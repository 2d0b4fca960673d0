/*
 * A chieftain is a creature whose ZDO holds a kind before its components start. Creature builds
 * such bodies by hand far out in the world, and Dispose destroys them. The tests read
 * BaseAI.IsEnemy under the HostileToCreatures setting, which they restore afterwards, and then
 * check the hover name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Chieftains]: a chieftain out in the world, its enmities and its name.
    [Collection("mod")]
    public class ChieftainsTests : IDisposable
    {
        private static readonly Vector3 Far = new Vector3(-7000f, 40f, -7000f);
        private readonly List<GameObject> _made = new List<GameObject>();

        public ChieftainsTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        // A creature as the game starts it; a chieftain's kind is in its data before it starts.
        private Humanoid Creature(string name, string chief = null)
        {
            var go = new GameObject(name);
            go.transform.position = Far;
            var view = go.AddComponent<ZNetView>();
            // The kind goes in before the Humanoid is added, so the creature's start already finds
            // it.
            if (chief != null) view.GetZDO().Set(Chieftains.ZdoKind, chief);
            go.AddComponent<MonsterAI>();
            var creature = go.AddComponent<Humanoid>();
            _made.Add(go);
            // One frame lets the added components run their start.
            Host.World.Step();
            return creature;
        }

        [Fact]
        public void AChieftainIsTheEnemyOfEveryCreatureButItsOwnSummons()
        {
            var chief = Creature("Troll", "BlackForest");
            var wolf = Creature("Wolf");
            var summon = Creature("Greydwarf");
            // A summon is tied to its chieftain by the chieftain's ZDO id, stored as a string.
            summon.GetComponent<ZNetView>().GetZDO().Set(Chieftains.ZdoSummonOf, chief.GetComponent<ZNetView>().GetZDO().m_uid.ToString());
            var hostile = TestWorld.Setting<bool>("Chieftains", "HostileToCreatures");
            var kept = hostile.Value;
            try
            {
                hostile.Value = true;
                Assert.True(BaseAI.IsEnemy(chief, wolf));
                Assert.True(BaseAI.IsEnemy(wolf, chief));
                // Even with hostility on, a chieftain's own summons are spared.
                Assert.False(BaseAI.IsEnemy(chief, summon));
                hostile.Value = false;
                Assert.False(BaseAI.IsEnemy(chief, wolf));
            }
            finally
            {
                hostile.Value = kept;
            }
            // Checked after the setting is restored: the summon itself is not made an enemy of the
            // wolf.
            Assert.False(BaseAI.IsEnemy(summon, wolf));
        }

        [Fact]
        public void AChieftainIsNamedByItsKindInGold()
        {
            var chief = Creature("Troll", "BlackForest");
            chief.m_name = "$enemy_troll";
            // $enemy_troll shows as Troll. The kind adds the word Chieftain and the gold colour
            // tag.
            Assert.Equal("<color=#FFB43A>Troll Chieftain</color>", chief.GetHoverName());
        }
    }
}

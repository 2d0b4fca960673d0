/*
 * Checks that old dropped items are removed through the game's own timed-destruction routine,
 * while pieces and items owned elsewhere are spared. Each test makes Wood drops with a backdated
 * spawn time and calls the private TimedDestruction directly instead of waiting. It then checks
 * which objects survived, and Dispose removes whatever is left.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Dropped items vanish after the set time, through the game's timed destruction.
    [Collection("mod")]
    public class DroppedItemsTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public DroppedItemsTests() => Started.Ensure();

        public void Dispose()
        {
            // The null check matters because Unity's overloaded equality reports an object that
            // was already destroyed, such as one the cleanup removed, as null.
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
        }

        // An item dropped this many seconds ago.
        private ItemDrop Dropped(float age, bool piece = false)
        {
            var go = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("Wood"));
            _made.Add(go);
            if (piece) go.AddComponent<Piece>();
            var item = go.GetComponent<ItemDrop>();
            // Backdating the spawn time makes the item look age seconds old without any waiting.
            Traverse.Create(item).Field("m_spawnTime").SetValue(Time.time - age);
            return item;
        }

        // The game's own check of an item's age.
        private static void TimedDestruction(ItemDrop item) => AccessTools.Method(typeof(ItemDrop), "TimedDestruction").Invoke(item, null);

        [Fact]
        public void ItemsOlderThanTheSetMinutesVanishButPiecesStay()
        {
            var minutes = TestWorld.Setting<int>("DroppedItems", "CleanupMinutes");
            int kept = minutes.Value;
            // Ten minutes is 600 seconds, so 601 lies just past the limit and 599 just under it.
            // The finally block puts back the shared setting for the other tests.
            minutes.Value = 10;
            try
            {
                var old = Dropped(601f);
                var young = Dropped(599f);
                var piece = Dropped(601f, piece: true);
                foreach (var item in new[] { old, young, piece }) TimedDestruction(item);
                Assert.True(old == null);
                Assert.True(young != null);
                Assert.True(piece != null);
            }
            finally
            {
                minutes.Value = kept;
            }
        }

        [Fact]
        public void AnOldItemAnotherPlayerOwnsIsLeftToItsOwner()
        {
            // Older than the longest time the setting allows (a day).
            var item = Dropped(86401f);
            // Gives the item's network record owner id 2, so the local side is not its owner.
            item.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
            TimedDestruction(item);
            Assert.True(item != null);
        }
    }
}

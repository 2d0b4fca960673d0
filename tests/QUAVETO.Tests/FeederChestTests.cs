/*
 * Builds a feeder chest holding five raspberries and three tamed boars that eat them at different
 * distances and hunger states, then steps the world and checks that only the hungry boar within
 * Radius was fed. Settings are changed through TestWorld.Set, whose undo actions Dispose runs
 * before destroying every object the test made.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The feeder chest feeds the hungry tamed animals around it, one piece of their own food each.
    [Collection("mod")]
    public class FeederChestTests : IDisposable
    {
        // Far from the player and from what other tests make.
        private static readonly Vector3 Far = new Vector3(4000f, 40f, -4000f);
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Undo actions returned by TestWorld.Set; Dispose runs them so the FeederChest settings go
        /// back to their old values.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        public FeederChestTests() => Started.Ensure();

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("FeederChest", key, value));

        private GameObject Made(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            _made.Add(go);
            return go;
        }

        // A tamed boar this far east of the chest that eats this food.
        private ZDO Boar(float east, bool hungry, ItemDrop food)
        {
            // Boars are placed east of the chest at Far. With a radius of ten, the ones at four
            // and five are in reach and the one at twenty is not.
            var go = Made("Boar", Far + new Vector3(east, 0f, 0f));
            go.AddComponent<ZNetView>();
            // The raspberry ItemDrop is added to the boar's food list, so it counts as the boar's
            // own food.
            go.AddComponent<MonsterAI>().m_consumeItems.Add(food);
            go.AddComponent<Humanoid>().SetTamed(true);
            go.AddComponent<Tameable>().m_hungry = hungry;
            return go.GetComponent<ZNetView>().GetZDO();
        }

        private static ItemDrop.ItemData Piece(ItemDrop food)
        {
            // A clone of the food's item data with its drop prefab set, so the stack in the chest
            // points back to the raspberry object.
            var item = food.m_itemData.Clone();
            item.m_dropPrefab = food.gameObject;
            return item;
        }

        [Fact]
        public void TheChestFeedsEachHungryTamedAnimalInReachOnePieceOfItsFood()
        {
            Set("Radius", 10f);
            Set("IntervalSeconds", 2f);
            var berries = Made("Raspberry", Vector3.zero).AddComponent<ItemDrop>();
            berries.m_itemData.m_shared.m_name = "$item_raspberries";
            var chest = Made("QUAVETO_FeederChest", Far);
            chest.AddComponent<ZNetView>();
            var inventory = chest.AddComponent<Container>().GetInventory();
            // The Feeder goes on the chest after its Container, so the inventory it feeds from
            // already exists.
            chest.AddComponent<FeederChest.Feeder>();
            var stack = Piece(berries);
            stack.m_stack = 5;
            inventory.AddItem(stack);

            var hungry = Boar(4f, true, berries);
            var fed = Boar(5f, false, berries);
            var away = Boar(20f, true, berries);
            // The world runs long enough for the feeder's two-second interval to come round.
            Host.World.Step(110);

            // Five became four, so one piece went to the single hungry boar in reach.
            Assert.Equal(4, stack.m_stack);
            Assert.NotEqual(0L, hungry.GetLong(ZDOVars.s_tameLastFeeding, 0L));
            // Both values default to zero, and a sum of zero shows that neither the sated boar nor
            // the distant one was fed.
            Assert.Equal(0L, fed.GetLong(ZDOVars.s_tameLastFeeding, 0L) + away.GetLong(ZDOVars.s_tameLastFeeding, 0L));
        }
    }
}

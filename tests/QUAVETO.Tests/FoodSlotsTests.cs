/*
 * Drives the local player's real EatFood and CanEat with made-up foods to check that the Slots
 * setting caps how many foods can be eaten at once, and that the fourth and fifth foods add only
 * part of their health and stamina by Slot4Penalty and Slot5Penalty. The slot setting is saved
 * when each test is built and restored in Dispose, which also clears the eaten foods.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // Up to five foods at once; the fourth and fifth slots give less by their penalties.
    [Collection("mod")]
    public class FoodSlotsTests : IDisposable
    {
        private readonly ConfigEntry<int> _slots;
        private readonly int _kept;

        public FoodSlotsTests()
        {
            Started.Ensure();
            _slots = TestWorld.Setting<int>("Food", "Slots");
            // Saved in the constructor so Dispose can restore it whatever each test sets it to.
            _kept = _slots.Value;
        }

        public void Dispose()
        {
            _slots.Value = _kept;
            Player.m_localPlayer.GetFoods().Clear();
            // Clears the player's foods and steps the world once so the next test starts with
            // nothing eaten.
            Host.World.Step();
        }

        private static ItemDrop.ItemData Food(int index)
        {
            var food = new ItemDrop.ItemData();
            // Each index gives a distinct name, so every food counts as a different dish rather
            // than a repeat.
            food.m_shared.m_name = "$item_testfood" + index;
            food.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            food.m_shared.m_food = 40f;
            food.m_shared.m_foodStamina = 20f;
            food.m_shared.m_foodBurnTime = 1000f;
            return food;
        }

        [Fact]
        public void TheSlotSettingIsTheLimitOfFoodsEaten()
        {
            var player = Player.m_localPlayer;
            _slots.Value = 4;
            for (int i = 0; i < 4; i++) Assert.True(player.EatFood(Food(i)));
            // With four slots full, a fifth food is refused both by CanEat and by EatFood.
            Assert.False(player.CanEat(Food(4), false));
            Assert.False(player.EatFood(Food(4)));
            // Raising the limit lets the same food in without clearing the earlier four.
            _slots.Value = 5;
            Assert.True(player.CanEat(Food(4), false));
            Assert.True(player.EatFood(Food(4)));
            Assert.Equal(5, player.GetFoods().Count);
        }

        [Fact]
        public void FourthAndFifthFoodsGiveTheirShare()
        {
            var player = Player.m_localPlayer;
            var penalty4 = TestWorld.Setting<int>("Food", "Slot4Penalty");
            var penalty5 = TestWorld.Setting<int>("Food", "Slot5Penalty");
            var kept = (penalty4.Value, penalty5.Value);
            _slots.Value = 5;
            penalty4.Value = 50;
            penalty5.Value = 75;
            try
            {
                // The totals before eating are taken as a baseline, so only the five test foods
                // are measured.
                player.GetTotalFoodValue(out float hp0, out float stamina0, out _);
                for (int i = 0; i < 5; i++) player.EatFood(Food(i));
                player.GetTotalFoodValue(out float hp, out float stamina, out _);
                // Three full foods, half of the fourth, a quarter of the fifth.
                Assert.Equal(3.75f * 40f, hp - hp0, 2);
                Assert.Equal(3.75f * 20f, stamina - stamina0, 2);
            }
            finally
            {
                (penalty4.Value, penalty5.Value) = kept;
            }
        }
    }
}

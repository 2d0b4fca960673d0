/*
 * Base for the tank aura tests: each subclass names the status effect it checks. The base gives
 * the local player a 40-armor chest, places allies at set distances in their own chests, and reads
 * effects and the armor they add. Settings changed through Set are collected as undo actions and
 * replayed in Dispose. Dispose also takes the chest and the aura off the player and destroys the
 * allies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // A tank's aura of this status effect: the tank in a chest of 40 armor, other players placed around him; all put back after.
    public abstract class TankAuraTests : IDisposable
    {
        private readonly string _effect;
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly ItemDrop.ItemData _tankChest = Chest(40f);
        private readonly List<Action> _undo = new List<Action>();

        protected TankAuraTests(string effect)
        {
            _effect = effect;
            Started.Ensure();
            // The chest goes straight into the item list with m_equipped already true, with no
            // equip call; Dispose removes the same instance.
            Player.m_localPlayer.GetInventory().GetAllItems().Add(_tankChest);
        }

        public void Dispose()
        {
            Player.m_localPlayer.GetInventory().GetAllItems().Remove(_tankChest);
            var aura = Effect(Player.m_localPlayer);
            if (aura != null) Player.m_localPlayer.GetSEMan().RemoveStatusEffect(aura.NameHash());
            TestWorld.Undo(_undo);
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
        }

        private static ItemDrop.ItemData Chest(float armor)
        {
            var chest = new ItemDrop.ItemData { m_equipped = true, m_quality = 1 };
            chest.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
            chest.m_shared.m_armor = armor;
            return chest;
        }

        /// <summary>
        /// Each TestWorld.Set returns the action that puts the old value back.
        /// </summary>
        protected void Set(string key, float value) => _undo.Add(TestWorld.Set("Abilities.Tank", key, value));

        // Another player this far from the tank, in gear of this armor.
        protected Player Ally(float metres, float armor)
        {
            var go = new GameObject("Ally");
            // Allies stand along +x, so their distance from the tank is exactly metres.
            go.transform.position = Player.m_localPlayer.transform.position + new Vector3(metres, 0f, 0f);
            var ally = go.AddComponent<Player>();
            ally.GetInventory().GetAllItems().Add(Chest(armor));
            _made.Add(go);
            return ally;
        }

        /// <summary>
        /// Returns null when the player has no such effect or it is not an SE_Stats.
        /// </summary>
        protected SE_Stats Effect(Player player) => player.GetSEMan().GetStatusEffect(_effect.GetStableHashCode()) as SE_Stats;

        protected static float ArmorAdded(StatusEffect effect)
        {
            // Starting from zero, the result is only what the effect adds.
            float armor = 0f;
            effect.ModifyArmorMods(ref armor);
            return armor;
        }
    }

    // Battle Cry: the tank gets a share of his gear's armor, and every player around him faster stamina regeneration.
    [Collection("mod")]
    public class BattleCryTests : TankAuraTests
    {
        public BattleCryTests() : base("SE_QUAVETO_BattleCry") { }

        [Fact]
        public void TheTankGetsArmorAndEveryPlayerInRangeFasterStamina()
        {
            Set("BattleCrySeconds", 8f);
            Set("BattleCryRadius", 10f);
            Set("BattleCryArmorPercent", 25f);
            Set("BattleCryStaminaPercent", 40f);
            var near = Ally(5f, 20f);
            var far = Ally(15f, 20f);
            var cry = Abilities.Classes.SelectMany(c => c.Pool).OfType<BattleCry>().Single();

            Assert.True(cry.Activate(Player.m_localPlayer));
            var own = Effect(Player.m_localPlayer);
            // The tank's 40 armor at 25% gives 10, and 40% faster stamina gives a multiplier of
            // 1.4, both for 8 seconds.
            Assert.Equal((8f, 1.4f, 10f), (own.m_ttl, own.m_staminaRegenMultiplier, ArmorAdded(own)));
            // The ally at 5 m, inside the 10 m radius, gets the stamina but none of the armor; the
            // one at 15 m gets nothing.
            Assert.Equal((1.4f, 0f), (Effect(near).m_staminaRegenMultiplier, ArmorAdded(Effect(near))));
            Assert.Null(Effect(far));
        }
    }

    // Unbreakable Wall: every player around the tank gets a share of his own gear's armor; the tank is slowed.
    [Collection("mod")]
    public class UnbreakableWallTests : TankAuraTests
    {
        public UnbreakableWallTests() : base("SE_QUAVETO_UnbreakableWall") { }

        [Fact]
        public void PlayersInRangeGetTheirShareOfGearArmorAndTheTankIsSlowed()
        {
            Set("UnbreakableWallSeconds", 12f);
            Set("UnbreakableWallRadius", 10f);
            Set("UnbreakableWallArmorPercent", 50f);
            Set("UnbreakableWallSlow", 30f);
            var near = Ally(5f, 20f);
            var far = Ally(15f, 20f);
            var wall = Abilities.Classes.SelectMany(c => c.Pool).OfType<UnbreakableWall>().Single();

            Assert.True(wall.Activate(Player.m_localPlayer));
            var own = Effect(Player.m_localPlayer);
            // The slow of 30 shows as a speed modifier of -0.3, lasting 12 seconds.
            Assert.Equal((12f, -0.3f), (own.m_ttl, own.m_speedModifier));
            // The tank's share is 50% of his own 40 armor.
            Assert.Equal(20f, ArmorAdded(own));
            // The ally at 5 m gets 50% of its own 20 armor, which is 10, and is not slowed; the
            // one at 15 m is outside the radius.
            Assert.Equal((10f, 0f), (ArmorAdded(Effect(near)), Effect(near).m_speedModifier));
            Assert.Null(Effect(far));
        }
    }
}

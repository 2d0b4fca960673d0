using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Unbreakable Wall: every player around the tank gets a share of his own gear's armor; the tank is slowed.
    [Collection("mod")]
    public class UnbreakableWallTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly ItemDrop.ItemData _tankChest = Chest(40f);
        private readonly List<(ConfigEntry<float> Entry, float Value)> _kept = new List<(ConfigEntry<float>, float)>();

        public UnbreakableWallTests()
        {
            Started.Ensure();
            Player.m_localPlayer.GetInventory().GetAllItems().Add(_tankChest);
        }

        public void Dispose()
        {
            Player.m_localPlayer.GetInventory().GetAllItems().Remove(_tankChest);
            var wall = Effect(Player.m_localPlayer);
            if (wall != null) Player.m_localPlayer.GetSEMan().RemoveStatusEffect(wall.NameHash());
            foreach (var (entry, value) in _kept) entry.Value = value;
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
        }

        private static ItemDrop.ItemData Chest(float armor)
        {
            var chest = new ItemDrop.ItemData { m_equipped = true, m_quality = 1 };
            chest.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
            chest.m_shared.m_armor = armor;
            return chest;
        }

        private void Set(string key, float value)
        {
            var entry = (ConfigEntry<float>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Abilities.Tank"), key)];
            _kept.Add((entry, entry.Value));
            entry.Value = value;
        }

        // Another player this far from the tank, in gear of this armor.
        private Player Ally(float metres, float armor)
        {
            var go = new GameObject("Ally");
            go.transform.position = Player.m_localPlayer.transform.position + new Vector3(metres, 0f, 0f);
            var ally = go.AddComponent<Player>();
            ally.GetInventory().GetAllItems().Add(Chest(armor));
            _made.Add(go);
            return ally;
        }

        private static SE_Stats Effect(Player player) =>
            player.GetSEMan().GetStatusEffect("SE_QUAVETO_UnbreakableWall".GetStableHashCode()) as SE_Stats;

        private static float ArmorAdded(StatusEffect effect)
        {
            float armor = 0f;
            effect.ModifyArmorMods(ref armor);
            return armor;
        }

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
            Assert.Equal((12f, -0.3f), (own.m_ttl, own.m_speedModifier));
            Assert.Equal(20f, ArmorAdded(own));
            Assert.Equal((10f, 0f), (ArmorAdded(Effect(near)), Effect(near).m_speedModifier));
            Assert.Null(Effect(far));
        }
    }
}

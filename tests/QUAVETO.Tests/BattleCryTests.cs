using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Battle Cry: the tank gets a share of his gear's armor, and every player around him faster stamina regeneration.
    [Collection("mod")]
    public class BattleCryTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly ItemDrop.ItemData _tankChest = Chest(40f);
        private readonly List<(ConfigEntry<float> Entry, float Value)> _kept = new List<(ConfigEntry<float>, float)>();

        public BattleCryTests()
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
            player.GetSEMan().GetStatusEffect("SE_QUAVETO_BattleCry".GetStableHashCode()) as SE_Stats;

        private static float ArmorAdded(StatusEffect effect)
        {
            float armor = 0f;
            effect.ModifyArmorMods(ref armor);
            return armor;
        }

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
            Assert.Equal((8f, 1.4f, 10f), (own.m_ttl, own.m_staminaRegenMultiplier, ArmorAdded(own)));
            Assert.Equal((1.4f, 0f), (Effect(near).m_staminaRegenMultiplier, ArmorAdded(Effect(near))));
            Assert.Null(Effect(far));
        }
    }
}

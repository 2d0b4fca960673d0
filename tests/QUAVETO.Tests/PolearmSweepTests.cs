using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // The spearman's Polearm Sweep, used from the amulet's ability key: a swing all around for adrenaline.
    [Collection("mod")]
    public class PolearmSweepTests : IDisposable
    {
        private readonly List<(ConfigEntryBase Entry, object Value)> _kept = new List<(ConfigEntryBase, object)>();
        private readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();

        public PolearmSweepTests() => Started.Ensure();

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            MeleeRunner.Stop();
            player.m_currentAttack = null;
            foreach (var item in _worn)
            {
                player.UnequipItem(item);
                player.GetInventory().RemoveItem(item);
            }
            foreach (var (entry, value) in _kept) entry.BoxedValue = value;
            Host.World.Step();
        }

        private void Set(string section, string key, object value)
        {
            var config = Plugin.Instance.Config;
            var entry = config[config.Keys.First(d => d.Section.EndsWith("| " + section) && d.Key == key)];
            _kept.Add((entry, entry.BoxedValue));
            entry.BoxedValue = value;
        }

        private ItemDrop.ItemData Wear(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_skillType = skill;
            item.m_shared.m_attack = new Attack();
            Player.m_localPlayer.GetInventory().AddItem(item);
            Player.m_localPlayer.EquipItem(item);
            _worn.Add(item);
            return item;
        }

        [Fact]
        public void TheSweepSwingsAllAroundForItsAdrenalineAndThenCoolsDown()
        {
            Set("Talents", "Enabled", false);
            Set("Abilities.Spearman", "PolearmSweepRadius", 6f);
            Set("Abilities.Spearman", "PolearmSweepCost", 20f);
            var amulet = Wear("$item_quaveto_class_spearman", ItemDrop.ItemData.ItemType.Utility);
            amulet.m_customData["quaveto_adrenaline"] = "50";
            Wear("$item_atgeirtest", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms);
            var player = Player.m_localPlayer;

            // The third key of the spearman's amulet.
            Abilities.TryUse(player, 2);
            Assert.Equal(360f, player.m_currentAttack.m_attackAngle);
            Assert.Equal(6f, player.m_currentAttack.m_attackRange);
            Assert.Equal("30", amulet.m_customData["quaveto_adrenaline"]);

            player.m_currentAttack = null;
            MeleeRunner.Stop();
            // Enough adrenaline is left, but the sweep is cooling down.
            Abilities.TryUse(player, 2);
            Assert.Null(player.m_currentAttack);
            Assert.Equal("30", amulet.m_customData["quaveto_adrenaline"]);
        }
    }
}

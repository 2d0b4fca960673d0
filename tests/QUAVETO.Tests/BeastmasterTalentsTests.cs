using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // The beastmaster's talents as a character with ranks in them wears the beastmaster amulet: Huntsman's Knack on bow hits.
    [Collection("mod")]
    public class BeastmasterTalentsTests : IDisposable
    {
        private readonly Dictionary<string, string> _data;
        private ItemDrop.ItemData _amulet;

        public BeastmasterTalentsTests()
        {
            Started.Ensure();
            _data = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
        }

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            if (_amulet != null)
            {
                player.UnequipItem(_amulet);
                player.GetInventory().GetAllItems().Remove(_amulet);
            }
            Load(_data);
            // The worn class is looked at twice a second.
            Host.World.Step(30);
        }

        // The character is loaded with this saved data, as the game loads it.
        private static void Load(Dictionary<string, string> data)
        {
            var package = new ZPackage();
            package.Write(data.Count);
            foreach (var pair in data)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
            package.SetPos(0);
            Player.m_localPlayer.Load(package);
        }

        // A beastmaster with these talent ranks (node:rank), the amulet on.
        private void Beastmaster(string ranks)
        {
            Load(new Dictionary<string, string>(_data) { ["quaveto_talents_Beastmaster"] = ranks });
            _amulet = new ItemDrop.ItemData();
            _amulet.m_shared.m_name = "$item_quaveto_class_beastmaster";
            _amulet.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
            Player.m_localPlayer.GetInventory().GetAllItems().Add(_amulet);
            Player.m_localPlayer.EquipItem(_amulet);
            Host.World.Step(30);
        }

        // What a hit of 5 pierce of this skill by the player takes from a fresh creature.
        private static float Hit(Skills.SkillType skill)
        {
            var go = new UnityEngine.GameObject("Boar");
            try
            {
                go.AddComponent<ZNetView>();
                var boar = go.AddComponent<Humanoid>();
                float before = boar.GetHealth();
                var hit = new HitData { m_skill = skill, m_damage = { m_pierce = 5f } };
                hit.SetAttacker(Player.m_localPlayer);
                boar.Damage(hit);
                return before - boar.GetHealth();
            }
            finally
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        [Fact]
        public void HuntsmansKnackRaisesTheBowHitsPerRank()
        {
            var percent = (ConfigEntry<float>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Talents.Beastmaster"), "HuntsmanPercent")];
            float kept = percent.Value;
            percent.Value = 10f;
            try
            {
                Assert.Equal(5f, Hit(Skills.SkillType.Bows), 3);
                Beastmaster("R4:2");
                Assert.Equal(6f, Hit(Skills.SkillType.Bows), 3);
                Assert.Equal(5f, Hit(Skills.SkillType.Swords), 3);
            }
            finally
            {
                percent.Value = kept;
            }
        }
    }
}

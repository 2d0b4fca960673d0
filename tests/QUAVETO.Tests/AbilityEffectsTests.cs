using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The mage's Frost Nova: frost on the enemies within its radius, as a share of the spell power.
    [Collection("mod")]
    public class AbilityEffectsTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public AbilityEffectsTests() => Started.Ensure();

        public void Dispose()
        {
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private void Set<T>(string key, T value)
        {
            var entry = (ConfigEntry<T>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Abilities.Mage"), key)];
            T before = entry.Value;
            entry.Value = value;
            _undo.Add(() => entry.Value = before);
        }

        // An enemy this far ahead of the player, with health to spare.
        private Character Enemy(float ahead)
        {
            var go = new GameObject("Greydwarf");
            _made.Add(go);
            go.transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 0f, ahead);
            go.AddComponent<ZNetView>();
            var enemy = go.AddComponent<Humanoid>();
            Host.World.Step();
            enemy.SetMaxHealth(100000f);
            enemy.SetHealth(100000f);
            return enemy;
        }

        // The mage as the player: the class amulet worn, a staff in hand and some elemental magic.
        private void Mage()
        {
            var player = Player.m_localPlayer;
            var inventory = player.GetInventory();
            var amulet = new ItemDrop.ItemData { m_quality = 1, m_equipped = true };
            amulet.m_shared.m_name = "$item_quaveto_class_mage";
            inventory.AddItem(amulet);
            var staff = new ItemDrop.ItemData();
            staff.m_shared.m_name = "$item_stafffireball";
            staff.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            staff.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
            staff.m_shared.m_damages.m_fire = 60f;
            player.EquipItem(staff);
            var skills = player.GetSkills();
            float magic = skills.GetSkillLevel(Skills.SkillType.ElementalMagic);
            skills.RaiseSkill(Skills.SkillType.ElementalMagic, 50f);
            _undo.Add(() =>
            {
                inventory.GetAllItems().Remove(amulet);
                player.UnequipItem(staff);
                skills.GetSkillList().Find(skill => skill.m_info.m_skill == Skills.SkillType.ElementalMagic).m_level = magic;
            });
        }

        [Fact]
        public void FrostNovaHitsTheEnemiesInItsRadiusByItsShareOfTheSpellPower()
        {
            Set("FrostNovaRadius", 6f);
            Set("FrostNovaDamage", 0.5f);
            Mage();
            var nova = Abilities.Classes.SelectMany(c => c.Pool).OfType<FrostNova>().Single();
            var near = Enemy(4f);
            var far = Enemy(9f);

            Assert.True(nova.Activate(Player.m_localPlayer));
            float once = 100000f - near.GetHealth();
            Assert.True(once > 0f);
            Assert.Equal(100000f, far.GetHealth());

            Set("FrostNovaDamage", 1f);
            nova.Activate(Player.m_localPlayer);
            Assert.Equal(once * 3f, 100000f - near.GetHealth(), 1);
        }
    }
}

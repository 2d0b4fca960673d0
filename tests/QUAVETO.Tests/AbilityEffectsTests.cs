using System;
using System.Collections.Generic;
using System.Linq;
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

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("Abilities.Mage", key, value));

        // An enemy this far ahead of the player, with health to spare.
        private Character Enemy(float ahead)
        {
            var enemy = TestWorld.Creature("Greydwarf", Player.m_localPlayer.transform.position + new Vector3(0f, 0f, ahead));
            _made.Add(enemy.gameObject);
            enemy.SetMaxHealth(100000f);
            enemy.SetHealth(100000f);
            return enemy;
        }

        // The mage as the player: the class amulet worn, a staff in hand and some elemental magic.
        private void Mage()
        {
            var player = Player.m_localPlayer;
            TestWorld.WearAmulet(_undo, "mage");
            var staff = new ItemDrop.ItemData();
            staff.m_shared.m_name = "$item_stafffireball";
            staff.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            staff.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
            staff.m_shared.m_damages.m_fire = 60f;
            player.EquipItem(staff);
            _undo.Add(() => player.UnequipItem(staff));
            _undo.Add(TestWorld.SetSkill(Skills.SkillType.ElementalMagic, 50f));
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

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The mage's Frost Nova: frost on the enemies within its radius, as a share of the spell power. Blink: forward onto the ground,
    // short of a wall.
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

        [Fact]
        public void BlinkLandsOnTheGroundAheadAndStopsShortOfAWall()
        {
            Set("TeleportDistance", 12f);
            Set("TeleportGuardSeconds", 0f);
            var player = Player.m_localPlayer;
            Vector3 start = player.transform.position;
            _undo.Add(() => player.transform.position = start);
            Vector3 ahead = new Vector3(player.transform.forward.x, 0f, player.transform.forward.z).normalized;
            var blink = Abilities.Classes.SelectMany(c => c.Pool).OfType<Teleport>().Single();
            // Ground half a metre above the feet, all around.
            var land = new GameObject("Land");
            _made.Add(land);
            land.transform.position = start + Vector3.up * 0.5f;
            land.AddComponent<Heightmap>();

            Assert.True(blink.Activate(player));
            Vector3 landed = start + ahead * 12f + Vector3.up * 0.55f;
            Assert.Equal(0f, (player.transform.position - landed).magnitude, 2);

            // A boulder with its near side 4.5 m ahead: the blink's 0.4 m sphere meets it at 4.1 m and stops 0.6 m short.
            var rock = new GameObject("Rock");
            _made.Add(rock);
            rock.transform.position = landed + ahead * 5f + Vector3.up;
            rock.AddComponent<BoxCollider>();
            Assert.True(blink.Activate(player));
            Assert.Equal(0f, (player.transform.position - (landed + ahead * 3.5f)).magnitude, 2);
        }
    }
}

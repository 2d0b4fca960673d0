/*
 * Opens one class passive on the local player by writing its ability key and reloading levels,
 * then equips a made class amulet. The test hurts the player, or has him hit a target, and reads
 * what the passive did. The constructor keeps the player's custom data and health. Dispose takes
 * the amulet off, destroys the made creature, undoes the settings and puts the data and health
 * back. It then steps until the passive's armor has run out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QUAVETO.Tests
{
    // The class passives of the amulets, on the local player wearing one.
    [Collection("mod")]
    public class PassivesTests : IDisposable
    {
        private readonly Dictionary<string, string> _data;
        private readonly List<Action> _undo = new List<Action>();
        private readonly float _health;
        /// <summary>
        /// Set by Wear and read by Dispose; it stays null when no test wore an amulet.
        /// </summary>
        private ItemDrop.ItemData _amulet;
        /// <summary>
        /// The one creature a test makes, destroyed in Dispose.
        /// </summary>
        private UnityEngine.GameObject _made;

        public PassivesTests()
        {
            Started.Ensure();
            _data = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
            _health = Player.m_localPlayer.GetHealth();
        }

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            if (_amulet != null)
            {
                player.UnequipItem(_amulet);
                player.GetInventory().RemoveItem(_amulet);
            }
            if (_made != null) UnityEngine.Object.Destroy(_made);
            TestWorld.Undo(_undo);
            TestWorld.PutBackData(_data);
            player.SetHealth(_health);
            // The armor of a passive runs out.
            Host.World.Step(400);
        }

        private void Set(string section, string key, object value) => _undo.Add(TestWorld.Set(section, key, value));

        // The class amulet worn, its passive open on the character (talent trees off).
        private void Wear(string classId, string passive)
        {
            // With the talent trees off, the passive opens from the ability key alone.
            Set("Talents", "Enabled", false);
            var player = Player.m_localPlayer;
            // The key is written as quaveto_pa_ plus the passive with 1 after the colon, then read
            // again when the levels reload.
            player.m_customData[Levels.KeyAbilities] = "quaveto_pa_" + passive + ":1";
            TestWorld.ReloadLevels();
            _amulet = new ItemDrop.ItemData();
            // The name alone marks the item as that class's amulet, so a bare item data carrying
            // it is enough.
            _amulet.m_shared.m_name = "$item_quaveto_class_" + classId;
            _amulet.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            player.GetInventory().AddItem(_amulet);
            player.EquipItem(_amulet);
        }

        [Fact]
        public void BulwarkHealsAndArmorsTheTankOnAHitThenRests()
        {
            Wear("tank", "bulwark");
            Set("Abilities.Tank", "PassiveBulwarkChance", 100f);
            Set("Abilities.Tank", "PassiveBulwarkHeal", 10f);
            var player = Player.m_localPlayer;
            float armor = player.GetBodyArmor();
            float max = player.GetMaxHealth();
            // Half health leaves room for the heal to show.
            player.SetHealth(max / 2f);
            var enemy = new UnityEngine.GameObject("Greydwarf");
            _made = enemy;
            enemy.AddComponent<ZNetView>();
            var attacker = enemy.AddComponent<Humanoid>();
            var hit = new HitData { m_damage = { m_blunt = 4f } };
            hit.SetAttacker(attacker);
            player.Damage(hit);
            // With a max of 100: 50, less the 4 blunt, plus PassiveBulwarkHeal's 10 percent of
            // max, gives 56.
            Assert.Equal(max / 2f - 4f + max * 0.1f, player.GetHealth(), 2);
            Assert.True(player.GetBodyArmor() > armor);

            // Resting: the next hit heals nothing.
            hit = new HitData { m_damage = { m_blunt = 4f } };
            hit.SetAttacker(attacker);
            float before = player.GetHealth();
            player.Damage(hit);
            // The passive rests after firing, so this hit only takes the 4.
            Assert.Equal(before - 4f, player.GetHealth(), 2);
        }

        [Fact]
        public void VenomStrikeAddsDamageAndPoisonToTheSpearmansHits()
        {
            Wear("spearman", "poisonstrike");
            Set("Abilities.Spearman", "PassivePoisonChance", 100f);
            Set("Abilities.Spearman", "PassivePoisonInstant", 0.5f);
            Set("Abilities.Spearman", "PassivePoisonOverTime", 0.25f);
            var player = Player.m_localPlayer;
            var spear = new ItemDrop.ItemData();
            spear.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            spear.m_shared.m_skillType = Skills.SkillType.Spears;
            spear.m_shared.m_damages.m_pierce = 40f;
            player.GetInventory().AddItem(spear);
            player.EquipItem(spear);
            _made = new UnityEngine.GameObject("Greydwarf");
            _made.AddComponent<ZNetView>();
            var target = _made.AddComponent<Humanoid>();
            // High health keeps the target alive through both hits.
            target.SetMaxHealth(1000f);
            target.SetHealth(1000f);
            try
            {
                var hit = new HitData { m_damage = { m_pierce = 20f }, m_skill = Skills.SkillType.Spears, m_hitType = HitData.HitType.PlayerHit };
                hit.SetAttacker(player);
                // Damage changes the HitData it is given, so the asserts read the hit after the
                // passive has worked on it.
                target.Damage(hit);
                // Half the hit at once, a quarter of the spear's damage as poison.
                Assert.Equal(10f, hit.m_damage.m_damage, 3);
                // Worked: PassivePoisonInstant 0.5 of the hit's 20 is 10, and
                // PassivePoisonOverTime 0.25 of the spear's 40 is 10.
                Assert.Equal(10f, hit.m_damage.m_poison, 3);

                var axe = new HitData { m_damage = { m_slash = 20f }, m_skill = Skills.SkillType.Axes, m_hitType = HitData.HitType.PlayerHit };
                axe.SetAttacker(player);
                target.Damage(axe);
                // A hit with the axe skill gets no poison, even with the spear still equipped.
                Assert.Equal(0f, axe.m_damage.m_poison);
            }
            finally
            {
                // The spear comes off in finally; the amulet is left to Dispose.
                player.UnequipItem(spear);
                player.GetInventory().RemoveItem(spear);
            }
        }
    }
}

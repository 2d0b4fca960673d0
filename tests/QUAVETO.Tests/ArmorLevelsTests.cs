/*
 * Builds a level 3 bow and matching arrows in code, fires them from the player and from a
 * Skeleton, and reads the pierce of the projectile each shot spawns. The AmmoFollowsWeaponLevel
 * setting is switched between shots to compare player shots with and without growth, and a
 * creature's shots either way. The setting, the Bows skill, the archer and the prefab holder are
 * restored or destroyed in finally.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Arrows and bolts grow with the level of the launcher that shoots them, only in a player's burst.
    [Collection("mod")]
    public class ArmorLevelsTests
    {
        public ArmorLevelsTests() => Started.Ensure();

        // The pierce of the arrow the shooter looses off this bow: the shooter takes them up, shoots, and puts them away again.
        private static float Shot(Humanoid shooter, ItemDrop.ItemData bow, ItemDrop.ItemData arrows)
        {
            shooter.EquipItem(bow);
            shooter.EquipItem(arrows);
            try
            {
                // StartAttack must accept the attack; TestWorld.AttackRuns then runs it.
                Assert.True(shooter.StartAttack(null, false));
                TestWorld.AttackRuns(shooter);
                // Single demands exactly one projectile owned by this shooter, which is why each
                // shot's arrow is destroyed before the next shot.
                var arrow = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Single(p => p.m_owner == shooter);
                UnityEngine.Object.Destroy(arrow.gameObject);
                // The step carries out the Destroy. The damage is then read from the C# object,
                // whose fields are still there.
                Host.World.Step();
                return arrow.m_damage.m_pierce;
            }
            finally
            {
                shooter.UnequipItem(bow);
                shooter.UnequipItem(arrows);
            }
        }

        [Fact]
        public void AmmoFiredByAPlayerGrowsWithTheLaunchersLevel()
        {
            var bow = new ItemDrop.ItemData { m_quality = 3 };
            bow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            bow.m_shared.m_skillType = Skills.SkillType.Bows;
            bow.m_shared.m_ammoType = "$ammo_arrows";
            bow.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
            bow.m_shared.m_damages.m_pierce = 40f;
            // 40 base plus 10 for each level above 1 gives 60 at quality 3.
            bow.m_shared.m_damagesPerLevel.m_pierce = 10f;
            var holder = new GameObject("Prefabs");
            // The inactive holder keeps the projectile prefab asleep; only the spawned arrows are
            // live.
            holder.SetActive(false);
            var projectile = new GameObject("arrow_projectile");
            projectile.transform.SetParent(holder.transform);
            projectile.AddComponent<Projectile>();
            var arrows = new ItemDrop.ItemData();
            arrows.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            arrows.m_shared.m_ammoType = "$ammo_arrows";
            arrows.m_shared.m_damages.m_pierce = 20f;
            arrows.m_shared.m_attack.m_attackProjectile = projectile;
            var follows = TestWorld.Setting<bool>("Balance.Gear", "AmmoFollowsWeaponLevel");
            bool kept = follows.Value;
            // SetSkill returns the action that puts the old skill level back, called in finally.
            var skill = TestWorld.SetSkill(Skills.SkillType.Bows, 100f);
            var archer = TestWorld.Creature("Skeleton");
            follows.Value = true;
            try
            {
                // At full skill: the bow's 60 at level 3 and the arrow's 20 grown to 30.
                Assert.Equal(90f, Shot(Player.m_localPlayer, bow, arrows), 3);
                // The arrow item itself stays at 20, so the growth is applied to the shot only.
                Assert.Equal(20f, arrows.GetDamage().m_pierce, 3);
                follows.Value = false;
                // Without growth, 60 + 20 gives 80.
                Assert.Equal(80f, Shot(Player.m_localPlayer, bow, arrows), 3);
                // A creature's arrow keeps its own damage.
                float plain = Shot(archer, bow, arrows);
                follows.Value = true;
                // Turning growth on does not change whatever a creature's shot deals.
                Assert.Equal(plain, Shot(archer, bow, arrows), 3);
            }
            finally
            {
                follows.Value = kept;
                skill();
                UnityEngine.Object.Destroy(archer.gameObject);
                UnityEngine.Object.Destroy(holder);
            }
        }
    }
}

using System;
using HarmonyLib;
using Xunit;

namespace QUAVETO.Tests
{
    // Arrows and bolts grow with the level of the launcher that shoots them, only in a player's burst.
    [Collection("mod")]
    public class ArmorLevelsTests
    {
        public ArmorLevelsTests() => Started.Ensure();

        private static float _seen;

        // The game's burst reads the damage of the ammo it fires.
        private static void SeeAmmo(Attack __instance) => _seen = __instance.m_ammoItem.GetDamage().m_pierce;

        private static float Burst(Humanoid shooter, ItemDrop.ItemData bow, ItemDrop.ItemData arrow)
        {
            var attack = new Attack { m_character = shooter, m_weapon = bow, m_ammoItem = arrow };
            attack.FireProjectileBurst();
            return _seen;
        }

        [Fact]
        public void AmmoFiredByAPlayerGrowsWithTheLaunchersLevel()
        {
            var bow = new ItemDrop.ItemData { m_quality = 3 };
            bow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            bow.m_shared.m_damages.m_pierce = 40f;
            bow.m_shared.m_damagesPerLevel.m_pierce = 10f;
            var arrow = new ItemDrop.ItemData();
            arrow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            arrow.m_shared.m_damages.m_pierce = 20f;
            var follows = TestWorld.Setting<bool>("Balance.Gear", "AmmoFollowsWeaponLevel");
            var harmony = new Harmony("quaveto.tests.ammo");
            var burst = AccessTools.Method(typeof(Attack), nameof(Attack.FireProjectileBurst));
            var see = AccessTools.Method(typeof(ArmorLevelsTests), nameof(SeeAmmo));
            harmony.Patch(burst, postfix: new HarmonyMethod(see));
            bool kept = follows.Value;
            follows.Value = true;
            try
            {
                Assert.Equal(30f, Burst(Player.m_localPlayer, bow, arrow), 3);
                Assert.Equal(20f, arrow.GetDamage().m_pierce, 3);
                follows.Value = false;
                Assert.Equal(20f, Burst(Player.m_localPlayer, bow, arrow), 3);
                follows.Value = true;
                var archer = new UnityEngine.GameObject("Skeleton");
                try
                {
                    Assert.Equal(20f, Burst(archer.AddComponent<Humanoid>(), bow, arrow), 3);
                }
                finally
                {
                    UnityEngine.Object.Destroy(archer);
                }
            }
            finally
            {
                follows.Value = kept;
                harmony.Unpatch(burst, see);
            }
        }
    }
}

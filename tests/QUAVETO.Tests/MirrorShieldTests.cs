/*
 * Gives the player the tank amulet and a test shield, then patches the game's block so that a
 * successful block halves the hit. The player blocks a 4 slash hit from a made attacker twice,
 * once before MirrorShield is activated and once after. The reflected share is read off the
 * attacker's health. Dispose stops the shield, destroys the attacker and takes off the worn items
 * while loading back the custom data copied in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Mirror Shield: while it lasts, a tank's block sends its share of the blocked damage back at the attacker.
    [Collection("mod")]
    public class MirrorShieldTests : IDisposable
    {
        private readonly Dictionary<string, string> _data;
        private readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();
        private readonly GameObject _go = new GameObject("Greydwarf");
        private readonly MirrorShield _mirror;

        public MirrorShieldTests()
        {
            Started.Ensure();
            _data = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
            // Single fails the test unless exactly one MirrorShield is found across all the class
            // pools.
            _mirror = Abilities.Classes.SelectMany(c => c.Pool).OfType<MirrorShield>().Single();
        }

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            _mirror.Stop(player);
            UnityEngine.Object.Destroy(_go);
            TestWorld.TakeOffAndLoad(_worn, _data);
        }

        private void Wear(string name, ItemDrop.ItemData.ItemType type) => _worn.Add(TestWorld.Wear(name, type));

        // The game's block: the shield takes half of the hit.
        [HarmonyPriority(Priority.First)]
        private static void HalfBlocked(HitData hit, bool __result)
        {
            // Runs first among the postfixes; only a successful block halves the hit, leaving 2 of
            // the 4 slash.
            if (__result) hit.m_damage.Modify(0.5f);
        }

        [Fact]
        public void ABlockUnderTheShieldSendsItsShareOfTheBlockedDamageBack()
        {
            TestWorld.Load(new Dictionary<string, string>(_data) { ["quaveto_talents_Tank"] = "" });
            Wear("$item_quaveto_class_tank", ItemDrop.ItemData.ItemType.Trinket);
            Wear("QuavetoTestShield", ItemDrop.ItemData.ItemType.Shield);
            _go.AddComponent<ZNetView>();
            var attacker = _go.AddComponent<Humanoid>();
            attacker.m_faction = (Character.Faction)5;
            // Thirty frames let the loaded data, the worn items and the new attacker settle before
            // the first block.
            Host.World.Step(30);
            var share = TestWorld.Setting<float>("Abilities.Tank", "MirrorShieldReflect");
            var harmony = new Harmony("quaveto.tests.block");
            var block = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.BlockAttack));
            var half = AccessTools.Method(typeof(MirrorShieldTests), nameof(HalfBlocked));
            // The block is patched only for this test and unpatched in finally, so other tests
            // block as the game does.
            harmony.Patch(block, postfix: new HarmonyMethod(half));
            float kept = share.Value, health = attacker.GetHealth();
            share.Value = 0.5f;
            try
            {
                var me = Player.m_localPlayer;
                me.BlockAttack(new HitData { m_damage = { m_slash = 4f } }, attacker);
                // A block without the shield active sends nothing back.
                Assert.Equal(health, attacker.GetHealth());
                Assert.True(_mirror.Activate(me));
                me.BlockAttack(new HitData { m_damage = { m_slash = 4f } }, attacker);
                // Half of 4 blocked: 0.5 of the 4 times the blocked half.
                Assert.Equal(health - 1f, attacker.GetHealth(), 3);
            }
            finally
            {
                share.Value = kept;
                harmony.Unpatch(block, half);
            }
        }
    }
}

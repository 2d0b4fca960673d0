using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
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
            _mirror = Abilities.Classes.SelectMany(c => c.Pool).OfType<MirrorShield>().Single();
        }

        public void Dispose()
        {
            var player = Player.m_localPlayer;
            _mirror.Stop(player);
            foreach (var item in _worn)
            {
                player.UnequipItem(item);
                player.GetInventory().GetAllItems().Remove(item);
            }
            Load(_data);
            UnityEngine.Object.Destroy(_go);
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

        private void Wear(string name, ItemDrop.ItemData.ItemType type)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            Player.m_localPlayer.GetInventory().GetAllItems().Add(item);
            Player.m_localPlayer.EquipItem(item);
            _worn.Add(item);
        }

        // The game's block: the shield takes half of the hit.
        [HarmonyPriority(Priority.First)]
        private static void HalfBlocked(HitData hit, bool __result)
        {
            if (__result) hit.m_damage.Modify(0.5f);
        }

        [Fact]
        public void ABlockUnderTheShieldSendsItsShareOfTheBlockedDamageBack()
        {
            Load(new Dictionary<string, string>(_data) { ["quaveto_talents_Tank"] = "" });
            Wear("$item_quaveto_class_tank", ItemDrop.ItemData.ItemType.Trinket);
            Wear("QuavetoTestShield", ItemDrop.ItemData.ItemType.Shield);
            _go.AddComponent<ZNetView>();
            var attacker = _go.AddComponent<Humanoid>();
            attacker.m_faction = (Character.Faction)5;
            Host.World.Step(30);
            var share = (ConfigEntry<float>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Abilities.Tank"), "MirrorShieldReflect")];
            var harmony = new Harmony("quaveto.tests.block");
            var block = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.BlockAttack));
            var half = AccessTools.Method(typeof(MirrorShieldTests), nameof(HalfBlocked));
            harmony.Patch(block, postfix: new HarmonyMethod(half));
            float kept = share.Value, health = attacker.GetHealth();
            share.Value = 0.5f;
            try
            {
                var me = Player.m_localPlayer;
                me.BlockAttack(new HitData { m_damage = { m_slash = 4f } }, attacker);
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

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The Beastmaster's armor sets, made from the game's berserker gear with their own armor share and set bonus.
    [Collection("mod")]
    public class BeastArmorTests : IDisposable
    {
        private static readonly string[] Donors = { "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs" };
        private GameObject _wood;

        public BeastArmorTests() => Started.Ensure();

        public void Dispose()
        {
            if (_wood == null) return;
            ObjectDB.instance.m_items.Remove(_wood);
            UnityEngine.Object.Destroy(_wood);
        }

        // The game's berserker gear, once: the donors of the Bearkin set; the item database is filled.
        private void Registered()
        {
            if (ObjectDB.instance.GetItemPrefab("Wood") == null)
            {
                _wood = new GameObject("Wood");
                _wood.AddComponent<ItemDrop>();
                ObjectDB.instance.m_items.Add(_wood);
            }
            foreach (var name in Donors)
            {
                if (ObjectDB.instance.GetItemPrefab(name) != null) continue;
                var holder = new GameObject("Prefabs");
                holder.SetActive(false);
                var donor = new GameObject(name);
                donor.transform.SetParent(holder.transform);
                var shared = donor.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = "$item_" + name.ToLowerInvariant();
                shared.m_itemType = name.StartsWith("Helmet") ? ItemDrop.ItemData.ItemType.Helmet
                    : name.EndsWith("Chest") ? ItemDrop.ItemData.ItemType.Chest : ItemDrop.ItemData.ItemType.Legs;
                shared.m_armor = 20f;
                ObjectDB.instance.m_items.Add(donor);
                ZNetScene.instance.m_prefabs.Add(donor);
            }
            BeastArmor.Register();
        }

        [Fact]
        public void BearkinPiecesTakeTheirShareOfTheDonorsArmorAndMakeASet()
        {
            Registered();
            var entry = TestWorld.Setting<float>("BeastArmor.BlackForest", "ArmorPercent");
            var kept = entry.Value;
            try
            {
                entry.Value = 150f;
                Host.World.Step();
                var chest = ObjectDB.instance.GetItemPrefab("QUAVETO_BeastChestBlackForest").GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal(30f, chest.m_armor);
                Assert.Equal(20f, ObjectDB.instance.GetItemPrefab("ArmorBerserkerChest").GetComponent<ItemDrop>().m_itemData.m_shared.m_armor);
                Assert.Equal(3, chest.m_setSize);
                var speed = TestWorld.Entry("BeastArmor.BlackForest", "SetRunSpeed");
                Assert.Equal((float)speed.BoxedValue / 100f, ((SE_Stats)chest.m_setStatusEffect).m_speedModifier, 3);
            }
            finally
            {
                entry.Value = kept;
                Host.World.Step();
            }
        }
    }
}

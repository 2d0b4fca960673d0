using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Xunit;

namespace QUAVETO.Tests
{
    // [MageRobes]: a worn robe piece adds its eitr to what the player's eitr is worked out to.
    [Collection("mod")]
    public class MageRobesTests : IDisposable
    {
        private readonly List<ItemDrop.ItemData> _carried = new List<ItemDrop.ItemData>();

        public MageRobesTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var item in _carried) Player.m_localPlayer.GetInventory().GetAllItems().Remove(item);
        }

        private ItemDrop.ItemData Carry(string prefab, bool equipped)
        {
            var drop = PrefabManager.Instance.GetPrefab(prefab).GetComponent<ItemDrop>();
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = drop.gameObject;
            item.m_equipped = equipped;
            Player.m_localPlayer.GetInventory().GetAllItems().Add(item);
            _carried.Add(item);
            return item;
        }

        private static float Eitr()
        {
            Player.m_localPlayer.GetTotalFoodValue(out _, out _, out float eitr);
            return eitr;
        }

        [Fact]
        public void AWornRobeAddsItsPiecesEitrAndACarriedOneNothing()
        {
            var byPiece = TestWorld.Setting<string>("MageRobes.BlackForest", "EitrByPiece");
            var kept = byPiece.Value;
            try
            {
                byPiece.Value = "2, 7, 3, 2";
                // Changes are applied together on the next frame.
                Host.World.Step();
                float plain = Eitr();
                Carry("QUAVETO_MageRobeBlackForest", equipped: false);
                Assert.Equal(plain, Eitr());
                Carry("QUAVETO_MageRobeBlackForest", equipped: true);
                Carry("QUAVETO_MageHoodBlackForest", equipped: true);
                Assert.Equal(plain + 9f, Eitr(), 3);
            }
            finally
            {
                byPiece.Value = kept;
                Host.World.Step();
            }
        }
    }
}

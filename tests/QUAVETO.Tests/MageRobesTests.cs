/*
 * Puts robe pieces in the player's inventory and reads the eitr that the game totals from food.
 * Some pieces are only flagged as equipped and others are put on through EquipItem. Each changed
 * setting is put back in finally, and the world steps after every change so the change takes hold.
 * Every item made goes into one list, so Dispose unequips and removes them all, whatever the test
 * did.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Xunit;

namespace QUAVETO.Tests
{
    // [MageRobes]: a worn robe piece adds its eitr to what the player's eitr is worked out to; the whole set worn, staff in hand, adds the set's.
    [Collection("mod")]
    public class MageRobesTests : IDisposable
    {
        /// <summary>
        /// Every item a test makes or wields, so Dispose can take them all off and out of the
        /// inventory.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _carried = new List<ItemDrop.ItemData>();

        public MageRobesTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var item in _carried) Player.m_localPlayer.UnequipItem(item);
            foreach (var item in _carried) Player.m_localPlayer.GetInventory().GetAllItems().Remove(item);
        }

        /// <summary>
        /// Clones the prefab's item data and adds it straight to the inventory's item list.
        /// Equipped only sets the flag; EquipItem is never called. The drop prefab is set so the
        /// clone points back to its prefab.
        /// </summary>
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

        // A piece of the robes carried and put on.
        private ItemDrop.ItemData Wear(string prefab)
        {
            var item = Carry(prefab, equipped: false);
            Player.m_localPlayer.EquipItem(item);
            return item;
        }

        private static float Eitr()
        {
            // The third value of the game's food total is the eitr.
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
                // A robe that is carried but not flagged as equipped adds nothing.
                Assert.Equal(plain, Eitr());
                Carry("QUAVETO_MageRobeBlackForest", equipped: true);
                Carry("QUAVETO_MageHoodBlackForest", equipped: true);
                // The flagged robe's 7 and the hood's 2 make the 9.
                Assert.Equal(plain + 9f, Eitr(), 3);
            }
            finally
            {
                byPiece.Value = kept;
                Host.World.Step();
            }
        }

        [Fact]
        public void TheWholeSetWornAddsTheSetsEitrUntilAPieceComesOff()
        {
            var undo = new List<Action>
            {
                TestWorld.Set("MageRobes.BlackForest", "EitrByPiece", "2, 3, 3, 2"),
                TestWorld.Set("MageRobes.BlackForest", "SetEitr", 40f)
            };
            var staff = TestWorld.Wield("QuavetoTestStaff", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic);
            // Kept in the carried list so Dispose takes the staff off as well.
            _carried.Add(staff);
            try
            {
                Host.World.Step();
                float plain = Eitr();
                Wear("QUAVETO_MageHoodBlackForest");
                Wear("QUAVETO_MageRobeBlackForest");
                var legs = Wear("QUAVETO_MageLegsBlackForest");
                // Hood 2, robe 3 and legs 3 make 8, with no set bonus while the cape is off.
                Assert.Equal(plain + 8f, Eitr(), 3);
                Wear("QUAVETO_MageCapeBlackForest");
                // The cape's 2 brings the pieces to 10, and the whole set with a staff in hand
                // adds SetEitr's 40.
                Assert.Equal(plain + 10f + 40f, Eitr(), 3);
                // Each piece went on in its own place; the staff is still in hand.
                Assert.Same(staff, Player.m_localPlayer.GetCurrentWeapon());
                Player.m_localPlayer.UnequipItem(legs);
                // Without the legs the pieces give 2 + 3 + 2 = 7, and the set's 40 is gone.
                Assert.Equal(plain + 7f, Eitr(), 3);
            }
            finally
            {
                // Runs the undo actions that TestWorld.Set returned, putting both settings back.
                TestWorld.Undo(undo);
                Host.World.Step();
            }
        }
    }
}

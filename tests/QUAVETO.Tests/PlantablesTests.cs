/*
 * Checks the cultivator's bush planting by driving a real player through it. The test sets the
 * cost to 3, gives 4 raspberries and a cultivator, selects the bush piece and attacks twice. It
 * then interacts with the one bush that results and steps the world until the berries regrow.
 * Every setting change and inventory change is recorded in _undo, and every spawned object in
 * _made, so Dispose can restore the shared world for the next test in the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Plantables]: the cultivator plants a bush for its cost in its own berries; picked, the bush shows its remnant, with the time
    // until it grows back, and hides it again once it has.
    [Collection("mod")]
    public class PlantablesTests : IDisposable
    {
        /// <summary>
        /// Objects created by the test, including the planted bush, which Dispose destroys.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Restore actions, registered as each change is made, which Dispose runs.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        public PlantablesTests() => Started.Ensure();

        /// <summary>
        /// Hands both lists to TestWorld in one call, so a failed assertion still leaves the world
        /// as it was.
        /// </summary>
        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        /// <summary>
        /// Holds the attack input for a single world step and then releases it, so each call is one
        /// separate press and two calls attempt two plantings.
        /// </summary>
        private static void Attack(Player player)
        {
            player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Host.World.Step();
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
        }

        [Fact]
        public void TheCultivatorPlantsABushAtItsCostWhoseRemnantShowsWhilePicked()
        {
            // With a cost of 3 and 4 berries in the bag, the first planting leaves 1 berry, so the
            // second attack cannot pay and no second bush appears.
            _undo.Add(TestWorld.Set("Plantables", "Cost", 3));
            var at = new Vector3(-5600f, 40f, -4000f);
            var land = new GameObject("Land");
            _made.Add(land);
            land.transform.position = at;
            // A Heightmap on this object gives the placement something to stand on at a spot far
            // from other objects.
            land.AddComponent<Heightmap>();
            var player = Player.m_localPlayer;
            var inventory = player.GetInventory();
            var kept = (player.transform.position, player.GetLookDir());
            player.transform.position = at;
            // Looks down and ahead, so the placement point falls on the land just in front of the
            // player.
            player.SetLookDir(new Vector3(0f, -1.6f, 3f).normalized);
            inventory.AddItem(ZNetScene.instance.GetPrefab("Raspberry"), 4);
            var cultivator = inventory.AddItem("Cultivator", 1, 1, 0, 0L, "");
            player.EquipItem(cultivator);
            _undo.Add(() =>
            {
                player.UnequipItem(cultivator);
                inventory.RemoveItem(cultivator);
                // Removes up to 10 raspberries, which clears whatever is left however many
                // plantings succeeded.
                inventory.RemoveItem("$item_raspberry", 10);
                player.transform.position = kept.Item1;
                player.SetLookDir(kept.Item2);
            });
            // The player picks the raspberry bush in the cultivator's menu and plants twice.
            var table = cultivator.m_shared.m_buildPieces;
            // One step lets the equipped cultivator's piece table take effect before its pieces
            // are read.
            Host.World.Step();
            // Only enabled pieces are kept, so the index below is counted within that filtered
            // list.
            var available = table.m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p.m_enabled).ToList();
            // The selected index is private, so it is set by reflection.
            typeof(PieceTable).GetField("m_selectedPiece", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(table, available.FindIndex(p => p.name == "JGQoL_RaspberryBush"));
            Host.World.Step();
            Attack(player);
            Attack(player);
            // The placement ghost also carries a Pickable and stands near the same spot, so it is
            // excluded, and only objects within 10 m of the planting point count.
            var bushes = UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)
                .Where(p => p.gameObject != player.m_placementGhost && Vector3.Distance(p.transform.position, at) < 10f).ToList();
            // Registered before the assertions, so a failure still destroys every bush that was
            // found.
            _made.AddRange(bushes.Select(b => b.gameObject));
            Assert.Single(bushes);
            Assert.Equal(1, inventory.CountItems("$item_raspberry"));

            var bush = bushes[0];
            var remnant = bush.transform.Find("_QUAVETO_Remnant").gameObject;
            Assert.False(remnant.activeSelf);
            Assert.True(player.Interact(bush.gameObject, false, false));
            Assert.True(remnant.activeSelf);
            // The remnant's hover text shows the regrow time still left, here one full minute.
            Assert.Contains("1m 00s", remnant.GetComponent<Hoverable>().GetHoverText());
            // A minute on, the berries have grown back.
            Host.World.Step(3100);
            Assert.False(remnant.activeSelf);
        }
    }
}

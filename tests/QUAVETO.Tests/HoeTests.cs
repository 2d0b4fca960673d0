/*
 * Tests of the hoe and planting settings. Each test gets its own flat Heightmap far out in the
 * world, and HoldOnLand places the local player on it with a building tool equipped and a look
 * direction set. The test then steps the world and checks the placement ghost, the planted
 * objects, the terrain height or a piece's costs. Settings are changed through TestWorld.Set or
 * SetUntilDisposed. The objects made go into _made and the restoring actions into _undo, and
 * Dispose runs and destroys them after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Hoe] FreePavedRoad: the hoe's paved road costs nothing and needs no stonecutter, and gets its cost back when off.
    // [Hoe] AimThroughRocks: a ground piece aimed at a rock marks the ground behind it. [PlantRow]: one planting sets a row of
    // plants apart.
    [Collection("mod")]
    public class HoeTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Each entry puts back a setting, the player's place and aim, or the tool in hand.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        public HoeTests() => Started.Ensure();

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        // A piece of a building tool, asleep under an inactive holder as the game keeps its prefabs.
        private GameObject PiecePrefab(string name, params Type[] components)
        {
            var holder = new GameObject("Prefabs");
            // Components added under an inactive holder do not wake up. Destroying the holder
            // later takes the prefab with it.
            holder.SetActive(false);
            _made.Add(holder);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform);
            foreach (var type in components) prefab.AddComponent(type);
            return prefab;
        }

        // The player on flat land at this spot, with a building tool of this one piece in hand, looking this way.
        private Player HoldOnLand(Vector3 at, GameObject piece, Vector3 look)
        {
            // A fresh table holding only this piece, so it is the piece the tool selects.
            var table = ScriptableObject.CreateInstance<PieceTable>();
            table.m_pieces.Add(piece);
            var tool = new ItemDrop.ItemData();
            tool.m_shared.m_name = "$item_tool";
            tool.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            tool.m_shared.m_buildPieces = table;
            return HoldOnLand(at, tool, look);
        }

        // The player on flat land at this spot, with this building tool in hand, looking this way.
        private Player HoldOnLand(Vector3 at, ItemDrop.ItemData tool, Vector3 look)
        {
            var land = new GameObject("Land");
            _made.Add(land);
            land.transform.position = at;
            land.AddComponent<Heightmap>();
            var player = Player.m_localPlayer;
            // The position and look are kept before they change, so that the undo entry restores
            // them.
            var kept = (player.transform.position, player.GetLookDir());
            _undo.Add(() => { player.transform.position = kept.Item1; player.SetLookDir(kept.Item2); });
            player.GetInventory().AddItem(tool);
            player.EquipItem(tool);
            _undo.Add(() => { player.UnequipItem(tool); player.GetInventory().RemoveItem(tool); });
            player.transform.position = at;
            player.SetLookDir(look.normalized);
            // Stepping lets the player build its placement ghost for the new tool and aim before
            // the test reads it.
            Host.World.Step(2);
            return player;
        }

        [Fact]
        public void AGroundPieceAimedAtARockMarksTheGroundBehindItUnlessAimThroughRocksIsOff()
        {
            // Each test uses its own spot, so no test sees another's land or objects.
            var at = new Vector3(-5200f, 40f, -4000f);
            var level = PiecePrefab("level_ground", typeof(Piece));
            level.GetComponent<Piece>().m_groundPiece = true;
            // A rock between the eye (1.6 m up) and the ground 4 m ahead.
            var rock = new GameObject("Rock");
            _made.Add(rock);
            rock.transform.position = at + new Vector3(0f, 0.5f, 2.5f);
            // A default box collider is one metre across, so the rock spans z 2 to 3 and heights 0
            // to 1. The aim line from 1.6 m up to the ground 4 m ahead is 0.8 m up at z = 2, so it
            // meets the near face.
            rock.AddComponent<BoxCollider>();
            using (TestWorld.SetUntilDisposed("Hoe", "AimThroughRocks", true))
            {
                // The look (0, -1.6, 4) from the eye reaches the ground exactly 4 m ahead; with
                // the setting on, the ghost must sit there, within 5 cm.
                var ghost = HoldOnLand(at, level, new Vector3(0f, -1.6f, 4f)).m_placementGhost;
                Assert.True(ghost.activeSelf);
                Assert.True(Vector3.Distance(ghost.transform.position, at + new Vector3(0f, 0f, 4f)) < 0.05f);
            }
            using (TestWorld.SetUntilDisposed("Hoe", "AimThroughRocks", false))
            {
                // The aim is unchanged; one step with the setting off lets the ghost move to the
                // hit point on the rock.
                Host.World.Step();
                // On the rock's near face.
                Assert.Equal(at.z + 2f, Player.m_localPlayer.m_placementGhost.transform.position.z, 3);
            }
        }

        [Fact]
        public void PlantingARowSetsThePlantsApartAcrossTheAimAsTheSettingsSay()
        {
            var at = new Vector3(-5400f, 40f, -4000f);
            _undo.Add(TestWorld.Set("PlantRow", "Enabled", true));
            _undo.Add(TestWorld.Set("PlantRow", "Shape", PlantRow.PlantShape.Row));
            _undo.Add(TestWorld.Set("PlantRow", "Count", 3));
            _undo.Add(TestWorld.Set("PlantRow", "Spacing", 2f));
            _undo.Add(TestWorld.Set("PlantRow", "ExtraStamina", 0f));
            var sapling = PiecePrefab("sapling_row", typeof(ZNetView), typeof(Piece), typeof(Plant));
            sapling.GetComponent<Plant>().m_biome = Heightmap.Biome.Meadows;
            // With a grow radius of 0.5 m, plants set 2 m apart are well outside each other's
            // radius.
            sapling.GetComponent<Plant>().m_growRadius = 0.5f;
            // Aimed at the ground 3 m ahead; one attack plants.
            var player = HoldOnLand(at, sapling, new Vector3(0f, -1.6f, 3f));
            // Attack is held for a single step and then released, so only one planting happens.
            player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Host.World.Step();
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            // The ghost also carries a Plant and is left out. The 10 m radius keeps out plants
            // from elsewhere.
            var planted = UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                .Where(plant => plant.gameObject != player.m_placementGhost && Vector3.Distance(plant.transform.position, at) < 10f).ToList();
            _made.AddRange(planted.Select(plant => plant.gameObject));
            // The aim runs along +z, so the row lies along x, and sorting by x orders it left to
            // right. With Count 3 and Spacing 2, the expected offsets are x = -2, 0 and 2 at z =
            // 3, which is 2 × (i - 1).
            var across = planted.Select(plant => plant.transform.position - at).OrderBy(offset => offset.x).ToList();
            Assert.Equal(3, across.Count);
            for (int i = 0; i < 3; i++) Assert.True(Vector3.Distance(across[i], new Vector3(2f * (i - 1), 0f, 3f)) < 0.05f);
        }

        [Fact]
        public void AMudRoadLaidWithTheHoeOverADipFillsItUnderFullLevel()
        {
            var at = new Vector3(-5600f, 40f, -4000f);
            _undo.Add(TestWorld.Set("Hoe", "FullLevel", true));
            _undo.Add(TestWorld.Set("Hoe", "MaxChange", 2f));
            // The game's hoe, its mud road chosen, aimed at the ground 3 m ahead; a dip 1.5 m deep a metre beside that spot.
            var hoe = ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.Clone();
            var player = HoldOnLand(at, hoe, new Vector3(0f, -1.6f, 3f));
            Assert.Equal("mud_road_v2", player.GetSelectedPiece().name);
            var map = Heightmap.FindHeightmap(at);
            // The bare heightmap made in HoldOnLand gets the scene's terrain compiler prefab.
            map.m_terrainCompilerPrefab = ZNetScene.instance.GetPrefab("_TerrainCompiler");
            var dip = at + new Vector3(1f, 0f, 3f);
            map.WorldToVertex(dip, out int x, out int y);
            // Base heights are stored a row at a time, with width + 1 vertices to a row, so y ×
            // (width + 1) + x is the vertex under the dip. Setting it to -1.5 sinks that one
            // vertex 1.5 m below the land.
            Traverse.Create(map).Field("m_buildData").Field("m_baseHeights").GetValue<List<float>>()[y * (map.m_width + 1) + x] = -1.5f;
            player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Host.World.Step();
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            // The terrain objects the road made are destroyed with the rest.
            _made.AddRange(UnityEngine.Object.FindObjectsByType<TerrainComp>(FindObjectsSortMode.None).Select(c => c.gameObject));
            Heightmap.GetHeight(dip, out float height);
            // The dip of 1.5 m is within MaxChange 2, so under FullLevel it is filled back to the
            // land's 40 m height.
            Assert.Equal(at.y, height, 2);
        }

        [Fact]
        public void PavedRoadIsFreeWhileOnAndCostsStoneAtTheStonecutterWhenOff()
        {
            // The game's own hoe table, so the piece's costs must be put back, which the finally
            // block does through the setting.
            var table = ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            var piece = table.m_pieces.Single(p => p.name == "paved_road_v2").GetComponent<Piece>();
            var free = TestWorld.Setting<bool>("Hoe", "FreePavedRoad");
            var kept = free.Value;
            try
            {
                free.Value = true;
                Assert.Empty(piece.m_resources);
                Assert.Null(piece.m_craftingStation);
                // Turning the setting off must give back the game's single Stone requirement and
                // its stonecutter.
                free.Value = false;
                Assert.Equal("Stone", piece.m_resources.Single().m_resItem.name);
                Assert.Equal("piece_stonecutter", piece.m_craftingStation.name);
            }
            finally
            {
                free.Value = kept;
            }
        }
    }
}

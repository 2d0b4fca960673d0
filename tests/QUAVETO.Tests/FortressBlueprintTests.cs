using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // g3a3fort save, list, place and reset: a fortress kept as a blueprint and built again elsewhere; its refresh refills its chests
    // and lets its creature marks put their creatures again. The server builds one by itself where an anchor stands.
    [Collection("mod")]
    public class FortressBlueprintTests : IDisposable
    {
        private static readonly Vector3 At = new Vector3(-6000f, 40f, 6000f);
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public FortressBlueprintTests() => Started.Ensure();

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        private GameObject Made(string prefab, Vector3 offset)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), At + offset, Quaternion.identity);
            _made.Add(go);
            return go;
        }

        // The creatures of this kind within 20 m of the fortress.
        private List<Character> Near(string kind) => Character.GetAllCharacters()
            .Where(c => c.name.StartsWith(kind) && Vector3.Distance(c.transform.position, At) < 20f).ToList();

        private static string Run(string line) => string.Join("\n", TestWorld.Printed(line));

        [Fact]
        public void AFortressIsSavedListedPlacedAndRefreshedByTheConsole()
        {
            _undo.Add(TestWorld.Set("Fortress.Loot", "Common", "Coins:10:100"));
            var land = new GameObject("Land");
            _made.Add(land);
            land.transform.position = At;
            land.AddComponent<Heightmap>();
            var player = Player.m_localPlayer;
            var kept = (player.transform.position, player.transform.rotation, Terminal.m_cheat);
            _undo.Add(() => (player.transform.position, player.transform.rotation, Terminal.m_cheat) = kept);
            player.transform.position = At + new Vector3(0f, 0f, -5f);
            Terminal.m_cheat = true;

            // An admin with the fortress hammer takes a heart's surroundings in: a loot chest and a creature mark of up to two skeletons,
            // one a refresh.
            var heart = Made(Fortress.HeartPrefab, Vector3.zero);
            var chest = Made("QUAVETO_FortChest_LootCommon", new Vector3(3f, 0f, 0f)).GetComponent<Container>();
            var mark = Made(Fortress.SpawnerPrefab, new Vector3(0f, 0f, 3f));
            Run("g3a3fort hammer");
            var hammer = player.GetInventory().GetAllItems().Last();
            player.EquipItem(hammer);
            _undo.Add(() => { player.UnequipItem(hammer); player.GetInventory().RemoveItem(hammer); });
            Assert.True(player.Interact(heart, false, true));
            ((TextReceiver)mark.GetComponent(typeof(TextReceiver))).SetText("Skeleton 5 x2 /1");
            Host.World.Step(400);
            _made.AddRange(Near("Skeleton").Select(c => c.gameObject));
            Assert.Single(Near("Skeleton"));

            var file = Path.Combine(BepInEx.Paths.ConfigPath, "QUAVETO", "Forts", "QuavetoTestFort.g3fort");
            _undo.Add(() => File.Delete(file));
            Assert.Contains(" - 3 objects to ", Run("g3a3fort save QuavetoTestFort"));
            Assert.Contains("QuavetoTestFort", Run("g3a3fort list"));

            // The refresh: the chest is filled again when it next looks at its contents, and the mark puts a new skeleton.
            Assert.Contains("refresh asked", Run("g3a3fort reset"));
            Host.World.Step(150);
            Assert.Equal(10, chest.GetInventory().CountItems("$item_coins"));
            _made.AddRange(Near("Skeleton").Select(c => c.gameObject));
            Assert.Equal(2, Near("Skeleton").Count);

            // Built again 100 m east, facing the other way: the heart, its chest and its mark.
            player.transform.position = At + new Vector3(100f, 0f, 0f);
            player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Assert.Contains("2 pieces built", Run("g3a3fort place QuavetoTestFort"));
            var built = new List<ZDO>();
            int index = 0;
            ZDOMan.instance.GetAllZDOsWithPrefabIterative("QUAVETO_FortChest_LootCommon", built, ref index);
            Assert.Contains(built, zdo => Vector3.Distance(zdo.GetPosition(), At + new Vector3(97f, 0f, 0f)) < 0.1f);
        }

        // The server builds a blueprint where an anchor stands, and none at another object that a client names as an anchor.
        [Fact]
        public void AnAnchorGetsItsFortressAndNoOtherObjectDoes()
        {
            var land = new GameObject("Land");
            _made.Add(land);
            land.transform.position = At;
            land.AddComponent<Heightmap>();
            var file = Path.Combine(BepInEx.Paths.ConfigPath, "QUAVETO", "Forts", "QuavetoAnchorFort.g3fort");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, new[] { "G3A3FORT 1", "biome Meadows", "P " + Fortress.HeartPrefab + " 0 0 0 0 0 0 1 - -" });
            _undo.Add(() => File.Delete(file));
            Traverse.Create(typeof(Fortress)).Field("_nextBlueprints").SetValue(0f);

            var other = new GameObject("Barrel");
            _made.Add(other);
            other.transform.position = At + new Vector3(-20f, 0f, 0f);
            var otherZdo = other.AddComponent<ZNetView>().GetZDO();
            ZRoutedRpc.instance.InvokeRoutedRPC("QUAVETO_FortAnchor", otherZdo.m_uid);
            var anchorZdo = Made("QUAVETO_FortAnchor", new Vector3(20f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
            Host.World.Step(100);

            Assert.Equal("QuavetoAnchorFort", anchorZdo.GetString("quaveto_fortBuilt", string.Empty));
            Assert.Equal(string.Empty, otherZdo.GetString("quaveto_fortBuilt", string.Empty));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Roads kept clear: the world's own growth that loads on a hoe-made road goes, what stands beside it or is kept stays. The road
    // builder's hoe clears the trees on the road it lays; a boulder and what stands beside the road stay.
    [Collection("mod")]
    public class RoadClearTests : IDisposable
    {
        // Far from the player and from what other tests make.
        private static readonly Vector3 Far = new Vector3(-4000f, 40f, -4000f);
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public RoadClearTests() => Started.Ensure();

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        private static ConfigEntry<T> Entry<T>(string key) => TestWorld.Setting<T>("Roads", key);

        // A kind of the world's vegetation, asleep under an inactive holder.
        private GameObject Vegetation(string name)
        {
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            _made.Add(holder);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform);
            prefab.AddComponent<ZNetView>();
            var vegetation = new ZoneSystem.ZoneVegetation { m_prefab = prefab };
            ZoneSystem.instance.m_vegetation.Add(vegetation);
            _undo.Add(() => ZoneSystem.instance.m_vegetation.Remove(vegetation));
            return prefab;
        }

        private GameObject Grow(GameObject prefab, float east)
        {
            var go = UnityEngine.Object.Instantiate(prefab, Far + new Vector3(east, 0f, 0f), Quaternion.identity);
            _made.Add(go);
            return go;
        }

        [Fact]
        public void GrowthOnARoadGoesAndGrowthBesideItOrKeptStays()
        {
            var keepClear = Entry<bool>("KeepClear");
            var margin = Entry<float>("KeepClearMargin");
            var keep = Entry<string>("KeepPrefabs");
            var kept = (keepClear.Value, margin.Value, keep.Value);
            _undo.Add(() => { keepClear.Value = kept.Item1; margin.Value = kept.Item2; keep.Value = kept.Item3; });
            keepClear.Value = true;
            margin.Value = 1.5f;

            // Land with a hoe-made dirt road at its middle.
            var land = new GameObject("Land");
            _made.Add(land);
            land.transform.position = Far;
            var map = land.AddComponent<Heightmap>();
            var paint = (Color[])typeof(Heightmap).GetField("m_paintMask", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(map);
            map.WorldToVertex(Far, out int x, out int y);
            paint[y * (map.m_width + 1) + x] = Heightmap.m_paintMaskDirt;

            var bush = Vegetation("Bush01_roadtest");
            var rock = Vegetation("Rock_roadtest");
            // The list of growth is made again when the kept names change.
            keep.Value = "Rock_roadtest";

            var onRoad = Grow(bush, 0f);
            var beside = Grow(bush, 1f);
            var away = Grow(bush, 10f);
            var keptRock = Grow(rock, 0f);
            Host.World.Step(200);
            Assert.True(onRoad == null);
            Assert.True(beside == null);
            Assert.False(away == null);
            Assert.False(keptRock == null);
        }

        // A thing of the world at this spot on the road builder's land, with its collider.
        private GameObject Standing(string name, Vector3 at, Type kind)
        {
            var go = new GameObject(name);
            _made.Add(go);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>();
            go.AddComponent(kind);
            return go;
        }

        [Fact]
        public void TheRoadBuildersHoeClearsTheTreesOnTheRoadItLays()
        {
            var player = Player.m_localPlayer;
            var hoe = PrefabManager.Instance.GetPrefab(RoadTool.ItemPrefab).GetComponent<ItemDrop>().m_itemData.Clone();
            player.GetInventory().AddItem(hoe);
            player.EquipItem(hoe);
            _undo.Add(() => { player.UnequipItem(hoe); player.GetInventory().RemoveItem(hoe); });
            Vector3 kept = player.transform.position;
            _undo.Add(() => player.transform.position = kept);
            var dirt = hoe.m_shared.m_buildPieces.m_pieces.Find(p => p.name == "quaveto_road_dirt").GetComponent<Piece>();

            // Flat land, a tree on the line of the road and one on its shoulder, a boulder on it, a tree well beside it.
            var at = new Vector3(-4500f, 40f, -4000f);
            var land = new GameObject("Land");
            _made.Add(land);
            land.transform.position = at;
            land.AddComponent<Heightmap>();
            var onRoad = Standing("Beech_roadtool", at, typeof(Destructible));
            var shoulder = Standing("Beech_roadtool", at + new Vector3(4f, 0f, 0f), typeof(Destructible));
            var beside = Standing("Beech_roadtool", at + new Vector3(10f, 0f, 0f), typeof(Destructible));
            foreach (var tree in new[] { onRoad, shoulder, beside }) tree.GetComponent<Destructible>().m_destructibleType = DestructibleType.Tree;
            var boulder = Standing("Rock_roadtool", at + new Vector3(0f, 0f, 3f), typeof(MineRock));

            // A stake struck at one end, then the road laid walking to the other.
            player.transform.position = at + new Vector3(0f, 0f, -8f);
            Assert.True(player.TryPlacePiece(dirt));
            player.transform.position = at + new Vector3(0f, 0f, 8f);
            Assert.True(player.TryPlacePiece(dirt));
            Host.World.Step();
            Assert.True(onRoad == null);
            Assert.True(shoulder == null);
            Assert.False(beside == null);
            Assert.False(boulder == null);
        }
    }
}

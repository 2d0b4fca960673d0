using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // A loaded pack saddle near the player draws an ambush of the biome's creatures 30-45 m away, hunting the player.
    [Collection("mod")]
    public class PackAmbushTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public PackAmbushTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var undo in _undo) undo();
            Host.World.Step();
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            Host.World.Step();
        }

        private static Vector3 Me => Player.m_localPlayer.transform.position;

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("PackAmbush", key, value));

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        // The scene's lox 5 m away wearing its pack saddle, with this much in its crates.
        private void LoadedLox(float weight)
        {
            var lox = Made(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"), Me + new Vector3(0f, 0f, 5f), Quaternion.identity));
            lox.GetComponent<ZNetView>().GetZDO().Set("quaveto_pack", true);
            // The holder goes first, while it still knows its beast, so the beast is not left listed.
            _undo.Add(() => UnityEngine.Object.Destroy(lox.GetComponent<LoxPackHolder>()));
            // The worn pack shows its crates as the lox starts.
            Host.World.Step();
            var crate = lox.GetComponentInChildren<Container>();
            var load = new ItemDrop.ItemData { m_stack = 1 };
            load.m_shared.m_weight = weight;
            crate.GetInventory().AddItem(load);
        }

        [Fact]
        public void AHeavyPackInTheBlackForestDrawsItsGreydwarfsOnThePlayer()
        {
            var land = Made(new GameObject("Land"));
            land.transform.position = new Vector3(Me.x, 40f, Me.z);
            var forest = land.AddComponent<Heightmap>();
            forest.m_biome = Heightmap.Biome.BlackForest;
            // Wide enough for the whole 30-45 m ring the ambush is placed on.
            forest.m_width = 128;
            Set("Creatures", "BlackForest: Greydwarf");
            Set("ChancePercent", 100f);
            Set("MinCount", 2);
            Set("MaxCount", 2);
            Set("CheckSeconds", 10f);
            LoadedLox(400f);
            // Plain creatures, none special (a special one may raise more of its kind).
            _undo.Add(TestWorld.Set("Biomes.BlackForest", "AffixChance", 0));
            // By day the ambush still rolls the night odds: none by day, three stars by night.
            _undo.Add(TestWorld.Set("Difficulty", "Preset", DifficultyPreset.Easy));
            _undo.Add(TestWorld.Set("Difficulty.Easy", "MinStars", 0));
            _undo.Add(TestWorld.Set("Difficulty.Easy", "MaxStars", 3));
            _undo.Add(TestWorld.Set("Difficulty.Easy", "DayWeights", "100, 0, 0, 0"));
            _undo.Add(TestWorld.Set("Difficulty.Easy", "NightWeights", "0, 0, 0, 100"));
            // Midday: a day twice as long as the world's clock in half a minute, so the next minute falls in its daytime.
            if (Time.time < 32f) Host.World.Step(Mathf.CeilToInt((32f - Time.time) / 0.02f));
            long dayLength = EnvMan.instance.m_dayLengthSec;
            EnvMan.instance.m_dayLengthSec = (long)(Time.time + 30f) * 2;
            _undo.Add(() => EnvMan.instance.m_dayLengthSec = dayLength);
            Assert.False(EnvMan.IsNight());
            var before = new HashSet<Character>(Character.GetAllCharacters());

            // The pack is weighed every so many seconds (the first wait may be the old, longer one).
            Host.World.Step(3050);
            var ambush = Character.GetAllCharacters().Where(c => !before.Contains(c)).ToList();
            foreach (var c in ambush) _made.Add(c.gameObject);
            Assert.Equal(2, ambush.Count);
            Assert.All(ambush, c => Assert.InRange(Utils.DistanceXZ(c.transform.position, Me), 30f, 45f));
            Assert.All(ambush, c => Assert.True(c.GetBaseAI().IsAlerted()));
            Assert.All(ambush, c => Assert.Equal(4, c.GetLevel()));
        }
    }
}

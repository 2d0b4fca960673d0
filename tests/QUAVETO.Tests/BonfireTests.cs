using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The bonfire: it burns on in the rain, and no hostile creature of the world appears around a burning one.
    [Collection("mod")]
    public class BonfireTests : IDisposable
    {
        private static readonly Vector3 Far = new Vector3(-4000f, 40f, 4000f);
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public BonfireTests() => Started.Ensure();

        public void Dispose() => TestWorld.UndoAndDestroy(_undo, _made);

        private Fireplace Fire(string name)
        {
            var go = new GameObject(name);
            _made.Add(go);
            go.transform.position = Far;
            go.AddComponent<ZNetView>();
            var fire = go.AddComponent<Fireplace>();
            fire.m_infiniteFuel = true;
            return fire;
        }

        // A spawn of the scene's creature of this name.
        private static SpawnSystem.SpawnData Spawn(string name) => new SpawnSystem.SpawnData { m_prefab = ZNetScene.instance.GetPrefab(name) };

        // The game's rain check wets the fire, then runs CheckWet.
        private static bool BurnsAfterRain(Fireplace fire)
        {
            Traverse.Create(fire).Field("m_wet").SetValue(true);
            Traverse.Create(fire).Method("CheckWet").GetValue();
            return fire.IsBurning();
        }

        [Fact]
        public void RainLeavesTheBonfireBurningButNotACampfire()
        {
            Assert.True(BurnsAfterRain(Fire("bonfire")));
            Assert.False(BurnsAfterRain(Fire("fire_pit")));
        }

        [Fact]
        public void NoHostileSpawnWithinTheRingOfABurningBonfire()
        {
            var fire = Fire("bonfire");
            var system = new GameObject("SpawnSystem").AddComponent<SpawnSystem>();
            _made.Add(system.gameObject);
            // A faction of the world's monsters (the stand-in names only the three the mod asks for), put back after.
            var greydwarf = ZNetScene.instance.GetPrefab("Greydwarf").GetComponent<Character>();
            var kept = greydwarf.m_faction;
            greydwarf.m_faction = (Character.Faction)5;
            _undo.Add(() => greydwarf.m_faction = kept);
            var hostile = Spawn("Greydwarf");
            Vector3 near = Far + new Vector3(30f, 0f, 0f), away = Far + new Vector3(80f, 0f, 0f);
            Assert.False(system.IsSpawnPointGood(hostile, ref near));
            Assert.True(system.IsSpawnPointGood(hostile, ref away));
            Assert.True(system.IsSpawnPointGood(Spawn("Boar"), ref near));
            fire.m_infiniteFuel = false;
            Assert.True(system.IsSpawnPointGood(hostile, ref near));
        }
    }
}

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

        public BonfireTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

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

        private SpawnSystem.SpawnData Spawn(Character.Faction faction)
        {
            var prefab = new GameObject("Greydwarf");
            _made.Add(prefab);
            prefab.SetActive(false);
            prefab.AddComponent<Humanoid>().m_faction = faction;
            return new SpawnSystem.SpawnData { m_prefab = prefab };
        }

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
            // A faction of the world's monsters (the stand-in names only the three the mod asks for).
            var hostile = Spawn((Character.Faction)5);
            Vector3 near = Far + new Vector3(30f, 0f, 0f), away = Far + new Vector3(80f, 0f, 0f);
            Assert.False(system.IsSpawnPointGood(hostile, ref near));
            Assert.True(system.IsSpawnPointGood(hostile, ref away));
            Assert.True(system.IsSpawnPointGood(Spawn(Character.Faction.AnimalsVeg), ref near));
            fire.m_infiniteFuel = false;
            Assert.True(system.IsSpawnPointGood(hostile, ref near));
        }
    }
}

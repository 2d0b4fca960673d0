using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Beast Fury: every blow of a saddled lox, Askvin or moose lands harder by its percent; an unsaddled one's does not. The rider's leap key.
    // A riderless saddled beast goes for the nearest enemy, never its owner.
    [Collection("mod")]
    public class MountAbilitiesTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private GameObject _prefab;

        public MountAbilitiesTests() => Started.Ensure();

        public void Dispose()
        {
            if (_prefab != null)
            {
                ZNetScene.instance.m_prefabs.Remove(_prefab);
                ZNetScene.instance.m_namedPrefabs.Remove(_prefab.name.GetStableHashCode());
            }
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            Host.World.Step(15);
        }

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        // A tamed lox of the scene's prefab (the scene woke with it), far from the player.
        private Character Lox(float x)
        {
            var live = Made(UnityEngine.Object.Instantiate(_prefab, new Vector3(x, 40f, 6000f), Quaternion.identity));
            var lox = live.GetComponent<Character>();
            lox.SetTamed(true);
            return lox;
        }

        // What a blow of 100 slash from the beast takes off a greydwarf.
        private float Blow(Character beast)
        {
            var enemy = Made(new GameObject("Greydwarf"));
            enemy.transform.position = beast.transform.position + new Vector3(2f, 0f, 0f);
            enemy.AddComponent<ZNetView>();
            var target = enemy.AddComponent<Humanoid>();
            target.SetMaxHealth(10000f);
            target.SetHealth(10000f);
            var hit = new HitData();
            hit.m_damage.m_slash = 100f;
            hit.SetAttacker(beast);
            target.Damage(hit);
            return 10000f - target.GetHealth();
        }

        [Fact]
        public void ASaddledBeastsBlowsLandHarderByBeastFury()
        {
            var holder = Made(new GameObject("Prefabs"));
            holder.SetActive(false);
            _prefab = new GameObject("Lox");
            _prefab.transform.SetParent(holder.transform);
            _prefab.AddComponent<ZNetView>();
            _prefab.AddComponent<MonsterAI>();
            _prefab.AddComponent<Humanoid>();
            ZNetScene.instance.m_prefabs.Add(_prefab);
            typeof(ZNetScene).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ZNetScene.instance, null);
            var saddled = Lox(6000f);
            // Saddled, as the game marks it.
            saddled.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            var bare = Lox(6100f);
            var fury = TestWorld.Setting<float>("Mounts", "PassiveDamagePercent");
            float kept = fury.Value;
            fury.Value = 40f;
            try
            {
                // The saddled beasts owned here are counted five times a second.
                Host.World.Step(15);
                Assert.Equal(140f, Blow(saddled), 2);
                Assert.Equal(100f, Blow(bare), 2);
            }
            finally
            {
                fury.Value = kept;
            }
        }

        [Fact]
        public void TheLeapKeyInTheSaddleLeapsAndThenCoolsDown()
        {
            var player = Player.m_localPlayer;
            var go = Made(new GameObject("Lox"));
            go.transform.position = new Vector3(6200f, 40f, 6000f);
            go.AddComponent<ZNetView>();
            go.AddComponent<MonsterAI>();
            go.AddComponent<Humanoid>().SetTamed(true);
            go.AddComponent<BeastTag>();
            var saddle = new GameObject("Saddle");
            saddle.transform.SetParent(go.transform);
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            var key = TestWorld.Setting<KeyCode>("Mounts", "Key2").Value;
            var riding = player.m_doodadController;
            player.m_doodadController = saddle.AddComponent<Sadle>();
            try
            {
                TestWorld.Press(key);
                long until = zdo.GetLong("quaveto_mountCd2".GetStableHashCode(), 0L);
                Assert.Equal(ZNet.instance.GetTimeSeconds() + TestWorld.Setting<float>("Mounts", "LeapCooldown").Value, until / 1000.0, 1);
                // Pressed again while it cools down, the leap waits.
                Host.World.Step(10);
                TestWorld.Press(key);
                Assert.Equal(until, zdo.GetLong("quaveto_mountCd2".GetStableHashCode(), 0L));
            }
            finally
            {
                player.m_doodadController = riding;
            }
        }

        [Fact]
        public void ARiderlessSaddledLoxGoesForTheNearestEnemyNotItsOwner()
        {
            // The owner out where nobody else is.
            var player = Player.m_localPlayer;
            var home = player.transform.position;
            var at = new Vector3(6300f, 40f, 6000f);
            player.transform.position = at;
            try
            {
                var go = Made(new GameObject("Lox"));
                go.transform.position = at + new Vector3(5f, 0f, 0f);
                go.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
                var ai = go.AddComponent<MonsterAI>();
                go.AddComponent<Humanoid>().SetTamed(true);
                go.AddComponent<BeastTag>();
                // A greydwarf farther from the lox than its owner is.
                var greydwarf = Made(new GameObject("Greydwarf"));
                greydwarf.transform.position = at + new Vector3(12f, 0f, 0f);
                greydwarf.AddComponent<ZNetView>();
                greydwarf.AddComponent<Humanoid>().m_faction = (Character.Faction)5;
                // Riderless fighting looks for a target once a second.
                Host.World.Step(60);
                Assert.Same(greydwarf.GetComponent<Humanoid>(), ai.GetTargetCreature());
            }
            finally
            {
                player.transform.position = home;
            }
        }
    }
}

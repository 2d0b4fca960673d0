using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Beast Fury: every blow of a saddled lox, Askvin or moose lands harder by its percent; an unsaddled one's does not. The rider's leap key.
    // A ridden lox with a Pack Saddle gathers the materials around it into its pack.
    [Collection("mod")]
    public class MountAbilitiesTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();
        private GameObject _prefab;

        public MountAbilitiesTests() => Started.Ensure();

        public void Dispose()
        {
            TestWorld.Undo(_undo);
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

        // The scene's lox, with the mod's setup of it when the scene woke with it.
        private void LoxPrefab()
        {
            var holder = Made(new GameObject("Prefabs"));
            holder.SetActive(false);
            _prefab = new GameObject("Lox");
            _prefab.transform.SetParent(holder.transform);
            _prefab.AddComponent<ZNetView>();
            _prefab.AddComponent<MonsterAI>();
            _prefab.AddComponent<Humanoid>();
            _prefab.AddComponent<Tameable>();
            ZNetScene.instance.m_prefabs.Add(_prefab);
            typeof(ZNetScene).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ZNetScene.instance, null);
        }

        // A tamed lox of the scene's prefab, far from the player.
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
            LoxPrefab();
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
        public void ARiddenLoxWithAPackGathersTheWoodAroundItIntoThePack()
        {
            var player = Player.m_localPlayer;
            LoxPrefab();
            var lox = Lox(6300f);
            // The pack's holder goes first, while it still knows its beast, so the beast is not left listed.
            _undo.Add(() => { UnityEngine.Object.Destroy(lox.GetComponent<LoxPackHolder>()); Host.World.Step(); });
            lox.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            var pack = new ItemDrop.ItemData();
            pack.m_shared.m_name = "$item_quaveto_loxpack";
            player.GetInventory().AddItem(pack);
            _undo.Add(() => player.GetInventory().GetAllItems().Remove(pack));
            Assert.True(lox.GetComponent<Tameable>().UseItem(player, pack));
            // The player in its saddle.
            var saddle = new GameObject("Saddle");
            saddle.transform.SetParent(lox.transform, false);
            saddle.AddComponent<Sadle>().m_user = player.GetPlayerID();

            // Wood on the ground beside the lox, and more beyond the gathering radius.
            var wood = TestWorld.Vanilla(_undo, "Wood", typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(ItemDrop));
            wood.layer = LayerMask.NameToLayer("item");
            var shared = wood.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_wood";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 50;
            var near = Made(UnityEngine.Object.Instantiate(wood, lox.transform.position + new Vector3(3f, 0f, 2f), Quaternion.identity));
            var far = Made(UnityEngine.Object.Instantiate(wood, lox.transform.position + new Vector3(25f, 0f, 0f), Quaternion.identity));

            // Gathering runs once a second.
            Host.World.Step(60);
            var crate = lox.GetComponentInChildren<Container>(true);
            Assert.True(near == null);
            Assert.False(far == null);
            Assert.Equal(1, crate.GetInventory().CountItems("$item_wood"));
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Beast Fury: every blow of a saddled lox, Askvin or moose lands harder by its percent; an unsaddled one's does not. The rider's leap key.
    // A ridden lox with a Pack Saddle gathers the materials around it into its pack. A riderless saddled beast goes for the nearest enemy,
    // never its owner.
    [Collection("mod")]
    public class MountAbilitiesTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public MountAbilitiesTests() => Started.Ensure();

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            Host.World.Step(15);
        }

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        // A tamed lox of the scene's prefab, far from the player.
        private Character Lox(float x)
        {
            var live = Made(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"), new Vector3(x, 40f, 6000f), Quaternion.identity));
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
            var go = Lox(6200f).gameObject;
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
            var wood = ZNetScene.instance.GetPrefab("Wood");
            var near = Made(UnityEngine.Object.Instantiate(wood, lox.transform.position + new Vector3(3f, 0f, 2f), Quaternion.identity));
            var far = Made(UnityEngine.Object.Instantiate(wood, lox.transform.position + new Vector3(25f, 0f, 0f), Quaternion.identity));

            // Gathering runs once a second.
            Host.World.Step(60);
            var crate = lox.GetComponentInChildren<Container>(true);
            Assert.True(near == null);
            Assert.False(far == null);
            Assert.Equal(1, crate.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void ARiderlessSaddledLoxGoesForTheNearestEnemyNotItsOwner()
        {
            var lox = Lox(6500f);
            lox.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            // Its owner beside it, and a greydwarf farther off.
            var player = Player.m_localPlayer;
            var home = player.transform.position;
            player.transform.position = lox.transform.position - new Vector3(5f, 0f, 0f);
            _undo.Add(() => player.transform.position = home);
            var greydwarf = Made(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), lox.transform.position + new Vector3(7f, 0f, 0f), Quaternion.identity));

            // Riderless fighting looks for a target once a second.
            Host.World.Step(60);
            Assert.Same(greydwarf.GetComponent<Character>(), lox.GetBaseAI().GetTargetCreature());
        }
    }
}

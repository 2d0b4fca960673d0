using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [LocationReset]: a disturbed crypt comes back whole, and a camp with its creatures only, after its days and while nobody is near.
    [Collection("mod")]
    public class LocationResetTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public LocationResetTests()
        {
            Started.Ensure();
            // Days of ten seconds; the location waits one.
            long day = EnvMan.instance.m_dayLengthSec;
            EnvMan.instance.m_dayLengthSec = 10L;
            _undo.Add(() => EnvMan.instance.m_dayLengthSec = day);
            foreach (var key in new[] { "CryptMinDays", "CryptMaxDays", "CampMinDays", "CampMaxDays" })
                _undo.Add(TestWorld.Set("LocationReset", key, 1));
            // A refilled chest may roll a gem beside its coins; the roll is pinned to none.
            _undo.Add(TestWorld.Set("Gems", "VanillaChestChancePercent", 0f));
        }

        public void Dispose()
        {
            _made.AddRange(Character.GetAllCharacters().Where(c => !c.IsPlayer() && c.transform.position.x > 3000f).Select(c => c.gameObject));
            TestWorld.UndoAndDestroy(_undo, _made);
        }

        // The world holds this location here, registered in its zone as the world is made; the player comes near, and it is placed
        // with its parts, its spawners spawning. The returned action sends the player far away.
        private Action Visit(string name, Vector3 at)
        {
            var zones = ZoneSystem.instance;
            AccessTools.Method(typeof(ZoneSystem), "RegisterLocation").Invoke(zones, new object[] { zones.GetLocation(name), at, false });
            _undo.Add(() => zones.m_locationInstances.Remove(ZoneSystem.GetZone(at)));
            var player = Player.m_localPlayer;
            var home = player.transform.position;
            _undo.Add(() => player.transform.position = home);
            player.transform.position = at + new Vector3(0f, 0f, -30f);
            Host.World.Step(2);
            _made.Add(UnityEngine.Object.FindObjectsByType<LocationProxy>(FindObjectsSortMode.None).Single(p => p.transform.position == at).gameObject);
            return () => player.transform.position = at + new Vector3(0f, 0f, -1000f);
        }

        private static T Part<T>(Vector3 at) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(part => Utils.DistanceXZ(part.transform.position, at) < 30f);

        // The creatures near the location's spawner.
        private static List<Character> Creatures(CreatureSpawner spawner) =>
            Character.GetAllCharacters().Where(c => !c.IsPlayer() && Vector3.Distance(c.transform.position, spawner.transform.position) < 1f).ToList();

        // The location's creature killed and its chest emptied by the player.
        private static Container Clear(Vector3 at)
        {
            var creature = Creatures(Part<CreatureSpawner>(at)).Single();
            creature.Damage(new HitData { m_damage = { m_blunt = creature.GetHealth() + 1000f } });
            var chest = Part<Container>(at);
            chest.GetInventory().RemoveAll();
            return chest;
        }

        private static void Wait(float seconds) => Host.World.Step((int)(seconds / 0.02f));

        [Fact]
        public void ACryptComesBackWholeAfterItsDaysOnlyWhileNobodyIsNear()
        {
            var at = new Vector3(5000f, 40f, 5000f);
            var leave = Visit("SunkenCrypt4", at);
            var chest = Clear(at);
            var door = Part<Door>(at);
            door.Interact(Player.m_localPlayer, false, false);
            var state = door.GetComponent<ZNetView>().GetZDO();
            // Days go by with the player near: nothing changes.
            Wait(40f);
            Assert.Equal(1, state.GetInt(ZDOVars.s_state, 0));
            Assert.Empty(chest.GetInventory().GetAllItems());
            Assert.Empty(Creatures(Part<CreatureSpawner>(at)));
            leave();
            Wait(15f);
            Assert.Equal(0, state.GetInt(ZDOVars.s_state, 0));
            Assert.Equal("Coins", chest.GetInventory().GetAllItems().Single().m_dropPrefab.name);
            Assert.Single(Creatures(Part<CreatureSpawner>(at)));
        }

        [Fact]
        public void ACampGetsItsCreaturesBackAndItsChestStaysAsItIs()
        {
            var at = new Vector3(5400f, 40f, 5000f);
            var leave = Visit("GoblinCamp2", at);
            var chest = Clear(at);
            Wait(20f);
            leave();
            Wait(15f);
            Assert.Single(Creatures(Part<CreatureSpawner>(at)));
            Assert.Empty(chest.GetInventory().GetAllItems());
        }
    }
}

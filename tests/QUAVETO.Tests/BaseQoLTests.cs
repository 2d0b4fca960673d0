/*
 * Spawns real prefabs or bare components and checks that changing the mod's settings at run time
 * reaches them: fireplace fuel and switching, crafting station build range, windmill output, and
 * whether ships and carts can be removed. Every object made goes into one list, which Dispose
 * destroys through the network scene before stepping the world. Tests that change a setting put
 * its value back in a finally block, because the settings are shared by every test in the
 * collection.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The base conveniences: fires without fuel, the stations' build range, windmills without wind, vehicles taken apart.
    [Collection("mod")]
    public class BaseQoLTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public BaseQoLTests() => Started.Ensure();

        public void Dispose()
        {
            // The null check skips objects a test has already destroyed, which Unity's equality
            // treats as null.
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            Host.World.Step();
        }

        /// <summary>
        /// A bare object with no prefab behind it, for components the test adds by hand; it is
        /// tracked so Dispose destroys it.
        /// </summary>
        private GameObject Made(string name)
        {
            var go = new GameObject(name);
            _made.Add(go);
            return go;
        }

        // One of the scene's prefabs, built in the world.
        private GameObject Spawn(string name)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name));
            _made.Add(go);
            return go;
        }

        [Fact]
        public void FiresUseNoFuelTurnOffAndAFireThatWentOutLightsAgain()
        {
            var fire = Spawn("fire_pit").GetComponent<Fireplace>();
            Assert.Equal((0f, false, true), (fire.m_secPerFuel, fire.m_canRefill, fire.m_canTurnOff));
            Assert.False(fire.IsBurning());
            // UpdateFireplace is private, so it is called through reflection; one call is enough
            // for the unfuelled pit to count as burning.
            AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(fire, null);
            Assert.True(fire.IsBurning());
        }

        [Fact]
        public void StationsBuildInTheSetRangeAndZeroGivesThePrefabsBack()
        {
            var prefab = ZNetScene.instance.GetPrefab("piece_workbench");
            var range = TestWorld.Setting<float>("CraftingStations", "BuildRange");
            float kept = range.Value;
            try
            {
                range.Value = 45f;
                var station = Spawn("piece_workbench").GetComponent<CraftingStation>();
                // The world is stepped before the range is read, so the value checked is the one
                // the station holds after an update.
                Host.World.Step();
                Assert.Equal(45f, station.m_rangeBuild);
                // Zero gives the station no range of its own, so it falls back to the prefab's
                // value, and the live station follows the change without another step.
                range.Value = 0f;
                Assert.Equal(prefab.GetComponent<CraftingStation>().m_rangeBuild, station.m_rangeBuild);
            }
            finally
            {
                range.Value = kept;
            }
        }

        [Fact]
        public void WindmillsRunAtFullPowerWhateverTheCover()
        {
            var mill = Made("windmill").AddComponent<Windmill>();
            // Cover is written by reflection; with 0.75 cover the test expects 1 − 0.75 = 0.25
            // output once wind is no longer ignored.
            Traverse.Create(mill).Field("m_cover").SetValue(0.75f);
            var ignore = TestWorld.Setting<bool>("Windmill", "IgnoreWind");
            // IgnoreWind is expected to be on at the start, which is also the value the finally
            // block restores.
            Assert.Equal(1f, mill.GetPowerOutput());
            ignore.Value = false;
            try
            {
                Assert.Equal(0.25f, mill.GetPowerOutput());
            }
            finally
            {
                ignore.Value = true;
            }
        }

        [Fact]
        public void ShipsAndCartsCanBeTakenApartWhileTheirSettingIsOn()
        {
            // The Karve is read from the prefab itself, so the setting is expected to change
            // prefab data, while the cart is a spawned instance.
            var piece = ZNetScene.instance.GetPrefab("Karve").GetComponent<Piece>();
            var loaded = Spawn("Cart").GetComponent<Piece>();
            var ships = TestWorld.Setting<bool>("Vehicles", "DeconstructShips");
            var carts = TestWorld.Setting<bool>("Vehicles", "DeconstructCarts");
            try
            {
                ships.Value = false;
                Assert.False(piece.m_canBeRemoved);
                ships.Value = true;
                Assert.True(piece.m_canBeRemoved);
                carts.Value = false;
                Assert.False(loaded.m_canBeRemoved);
                carts.Value = true;
                Assert.True(loaded.m_canBeRemoved);
            }
            finally
            {
                ships.Value = true;
                carts.Value = true;
            }
        }
    }
}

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
        private readonly List<GameObject> _prefabs = new List<GameObject>();

        public BaseQoLTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var prefab in _prefabs)
            {
                ZNetScene.instance.m_prefabs.Remove(prefab);
                ZNetScene.instance.m_namedPrefabs.Remove(prefab.name.GetStableHashCode());
            }
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            Host.World.Step();
        }

        private GameObject Made(string name)
        {
            var go = new GameObject(name);
            _made.Add(go);
            return go;
        }

        // A prefab of the scene, asleep under an inactive holder.
        private GameObject Prefab(string name)
        {
            var holder = Made("Prefabs");
            holder.SetActive(false);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform);
            ZNetScene.instance.m_prefabs.Add(prefab);
            _prefabs.Add(prefab);
            return prefab;
        }

        [Fact]
        public void FiresUseNoFuelTurnOffAndAFireThatWentOutLightsAgain()
        {
            var go = Made("fire_pit");
            go.AddComponent<ZNetView>();
            var fire = go.AddComponent<Fireplace>();
            Assert.Equal((0f, false, true), (fire.m_secPerFuel, fire.m_canRefill, fire.m_canTurnOff));
            Assert.False(fire.IsBurning());
            AccessTools.Method(typeof(Fireplace), "UpdateFireplace").Invoke(fire, null);
            Assert.True(fire.IsBurning());
        }

        [Fact]
        public void StationsBuildInTheSetRangeAndZeroGivesThePrefabsBack()
        {
            Prefab("piece_workbench").AddComponent<CraftingStation>().m_rangeBuild = 20f;
            var range = TestWorld.Setting<float>("CraftingStations", "BuildRange");
            float kept = range.Value;
            try
            {
                range.Value = 45f;
                var station = Made("piece_workbench").AddComponent<CraftingStation>();
                Host.World.Step();
                Assert.Equal(45f, station.m_rangeBuild);
                range.Value = 0f;
                Assert.Equal(20f, station.m_rangeBuild);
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
            Traverse.Create(mill).Field("m_cover").SetValue(0.75f);
            var ignore = TestWorld.Setting<bool>("Windmill", "IgnoreWind");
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
            var prefab = Prefab("QuavetoTestKarve");
            prefab.AddComponent<Ship>();
            var piece = prefab.AddComponent<Piece>();
            piece.m_canBeRemoved = false;
            var cart = Made("QuavetoTestCart");
            cart.AddComponent<Vagon>();
            var loaded = cart.AddComponent<Piece>();
            loaded.m_canBeRemoved = false;
            var ships = TestWorld.Setting<bool>("Vehicles", "DeconstructShips");
            var carts = TestWorld.Setting<bool>("Vehicles", "DeconstructCarts");
            try
            {
                ships.Value = false;
                Assert.False(piece.m_canBeRemoved);
                ships.Value = true;
                Assert.True(piece.m_canBeRemoved);
                carts.Value = false;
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

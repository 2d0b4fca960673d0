using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The chieftain raid: on its day the server sends the chieftain of a defeated boss's biome to a player standing in a base, and no other raid starts that day.
    [Collection("mod")]
    public class ChieftainRaidTests : IDisposable
    {
        private static readonly string[] Keys = { "quaveto_chiefraid", "quaveto_chiefraidday", "defeated_gdking" };
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<IDisposable> _settings = new List<IDisposable>();
        private readonly long _dayLength;
        private GameObject _troll;
        private ZNetView _view;

        public ChieftainRaidTests()
        {
            Started.Ensure();
            _dayLength = EnvMan.instance.m_dayLengthSec;
        }

        public void Dispose()
        {
            EnvMan.instance.m_dayLengthSec = _dayLength;
            foreach (var key in Keys) ZoneSystem.instance.RemoveGlobalKey(key);
            foreach (var setting in _settings) setting.Dispose();
            if (_view != null)
            {
                var zdo = _view.GetZDO();
                Player.m_localPlayer.m_nview = null;
                UnityEngine.Object.Destroy(_view);
                AccessTools.Method(typeof(ZDOMan), "DestroyZDO").Invoke(ZDOMan.instance, new object[] { zdo });
            }
            if (_troll != null)
            {
                ZNetScene.instance.m_prefabs.Remove(_troll);
                ZNetScene.instance.m_namedPrefabs.Remove(_troll.name.GetStableHashCode());
            }
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            public Restore(Action undo) => _undo = undo;
            public void Dispose() => _undo();
        }

        private void Set<T>(string key, T value)
        {
            var entry = (ConfigEntry<T>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Raids.Chieftain"), key)];
            T before = entry.Value;
            entry.Value = value;
            _settings.Add(new Restore(() => entry.Value = before));
        }

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        [Fact]
        public void OnItsDayTheChieftainComesForThePlayerInABaseAndNoOtherRaidStarts()
        {
            var player = Player.m_localPlayer;
            var holder = Made(new GameObject("Prefabs"));
            holder.SetActive(false);
            _troll = new GameObject("Troll");
            _troll.transform.SetParent(holder.transform);
            _troll.AddComponent<ZNetView>();
            _troll.AddComponent<MonsterAI>();
            _troll.AddComponent<Humanoid>();
            ZNetScene.instance.m_prefabs.Add(_troll);
            var land = Made(new GameObject("Land")).AddComponent<Heightmap>();
            land.transform.position = new Vector3(player.transform.position.x, 40f, player.transform.position.z);
            land.m_scale = 4f;
            // The game's player is a network object whose base value it keeps; the host's has no view of its own.
            _view = player.gameObject.AddComponent<ZNetView>();
            player.m_nview = _view;
            _view.GetZDO().Set(ZDOVars.s_baseValue, 3);
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            Set("Presets", StarTiers.PresetName);
            Set("FirstDay", 1);
            var events = Made(new GameObject("RandEventSystem")).AddComponent<RandEventSystem>();
            // Past the server's half-minute wait; then days of a second, so today is past the first day.
            Host.World.Step(1510);
            EnvMan.instance.m_dayLengthSec = 1L;

            var before = new HashSet<Character>(Character.GetAllCharacters());
            events.UpdateRandomEvent(0.02f);
            var chief = Character.GetAllCharacters().Single(c => !before.Contains(c));
            Made(chief.gameObject);
            Assert.True(ChieftainRaid.Is(chief));
            Assert.InRange(Utils.DistanceXZ(chief.transform.position, player.transform.position), 40f, 80f);

            events.SetRandomEvent(new RandomEvent { m_name = "army_eikthyr" }, player.transform.position);
            Assert.Null(events.GetCurrentRandomEvent());
        }
    }
}

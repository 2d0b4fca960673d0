using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The chieftain raid: on its day the server sends the chieftain of a defeated boss's biome to a player standing in a base, and no other raid starts that day.
    [Collection("mod")]
    public class ChieftainRaidTests : IDisposable
    {
        private static readonly string[] Keys = { "quaveto_chiefraid", "quaveto_chiefraidday", "defeated_gdking", "quaveto_nextraid" };
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();
        private readonly long _dayLength;

        public ChieftainRaidTests()
        {
            Started.Ensure();
            _dayLength = EnvMan.instance.m_dayLengthSec;
        }

        public void Dispose()
        {
            EnvMan.instance.m_dayLengthSec = _dayLength;
            foreach (var key in Keys) ZoneSystem.instance.RemoveGlobalKey(key);
            TestWorld.Undo(_undo);
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
        }

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("Raids.Chieftain", key, value));

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        [Fact]
        public void OnItsDayTheChieftainComesForThePlayerInABaseAndNoOtherRaidStarts()
        {
            var player = Player.m_localPlayer;
            var land = Made(new GameObject("Land")).AddComponent<Heightmap>();
            land.transform.position = new Vector3(player.transform.position.x, 40f, player.transform.position.z);
            land.m_scale = 4f;
            // The player is a network object whose base value it keeps.
            var zdo = player.m_nview.GetZDO();
            int baseValue = zdo.GetInt(ZDOVars.s_baseValue);
            zdo.Set(ZDOVars.s_baseValue, 3);
            _undo.Add(() => zdo.Set(ZDOVars.s_baseValue, baseValue));
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            Set("Presets", StarTiers.PresetName);
            Set("FirstDay", 1);
            // Days of a second, so today is past the first day; the server looks at most every half minute.
            EnvMan.instance.m_dayLengthSec = 1L;
            var before = new HashSet<Character>(Character.GetAllCharacters());
            var events = Made(new GameObject("RandEventSystem")).AddComponent<RandEventSystem>();
            Character chief = null;
            for (int frame = 0; frame < 1510 && chief == null; frame++)
            {
                Host.World.Step();
                chief = Character.GetAllCharacters().SingleOrDefault(c => !before.Contains(c));
            }
            Made(chief.gameObject);
            Assert.True(ChieftainRaid.Is(chief));
            Assert.InRange(Utils.DistanceXZ(chief.transform.position, player.transform.position), 40f, 80f);

            events.SetRandomEvent(new RandomEvent { m_name = "army_eikthyr" }, player.transform.position);
            Assert.Null(events.GetCurrentRandomEvent());
        }
    }
}

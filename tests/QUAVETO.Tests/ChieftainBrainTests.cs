using System;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // A chieftain's brain: he is kept at full health until he first takes damage.
    [Collection("mod")]
    public class ChieftainBrainTests : IDisposable
    {
        private readonly GameObject _go;

        public ChieftainBrainTests()
        {
            Started.Ensure();
            // A chieftain as the board spawns him: his kind and his kept health in his data before he starts (a body of its own
            // name: the scene's troll would start before its data is in).
            _go = new GameObject("QuavetoTestChief");
            _go.transform.position = new Vector3(-300f, 40f, 7700f);
            var zdo = _go.AddComponent<ZNetView>().GetZDO();
            zdo.Set(Chieftains.ZdoKind, "BlackForest");
            zdo.Set(Chieftains.ZdoFull, 800f);
            _go.AddComponent<MonsterAI>();
            _go.AddComponent<Humanoid>();
            Host.World.Step();
        }

        public void Dispose() => ZNetScene.instance.Destroy(_go);

        [Fact]
        public void AChieftainStaysAtFullHealthUntilHeIsFirstHurt()
        {
            var chief = _go.GetComponent<Humanoid>();
            float max = chief.GetMaxHealth();
            chief.SetHealth(max / 2f);
            // His health is looked at twice a second.
            Host.World.Step(30);
            Assert.Equal(max, chief.GetHealth());

            var hit = new HitData();
            hit.m_damage.m_slash = max / 4f;
            chief.Damage(hit);
            Host.World.Step(30);
            Assert.Equal(max * 0.75f, chief.GetHealth(), 3);
        }
    }
}

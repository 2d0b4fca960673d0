using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The necromancer's Rift of Helheim lets its bombers out one at a time, at its interval, up to its count.
    [Collection("mod")]
    public class RiftOfHelheimTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();
        private readonly HashSet<Character> _before = new HashSet<Character>();

        public RiftOfHelheimTests() => Started.Ensure();

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            foreach (var character in Character.GetAllCharacters().Where(c => !_before.Contains(c)).ToList())
                ZNetScene.instance.Destroy(character.gameObject);
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("Abilities.Necromancer", key, value));

        private int Bombers() => Character.GetAllCharacters().Count(c => !_before.Contains(c) && c.GetComponent<Bomber>() != null);

        [Fact]
        public void TheRiftReleasesItsBombersOneAnIntervalUpToItsCount()
        {
            Set("RiftBombers", 3);
            Set("RiftInterval", 1f);
            _before.UnionWith(Character.GetAllCharacters());
            var rift = Abilities.Classes.SelectMany(c => c.Pool).OfType<RiftOfHelheim>().Single();

            Assert.True(rift.Activate(Player.m_localPlayer));
            Host.World.Step();
            Assert.Equal(1, Bombers());
            Host.World.Step(45);
            Assert.Equal(1, Bombers());
            Host.World.Step(10);
            Assert.Equal(2, Bombers());
            Host.World.Step(150);
            Assert.Equal(3, Bombers());
        }
    }
}

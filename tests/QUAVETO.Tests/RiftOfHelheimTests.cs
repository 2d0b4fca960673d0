using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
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
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            foreach (var character in Character.GetAllCharacters().Where(c => !_before.Contains(c)).ToList())
                ZNetScene.instance.Destroy(character.gameObject);
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        private void Set<T>(string key, T value)
        {
            var entry = (ConfigEntry<T>)Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map("Abilities.Necromancer"), key)];
            T before = entry.Value;
            entry.Value = value;
            _undo.Add(() => entry.Value = before);
        }

        // A prefab of the game, asleep under an inactive holder, known to the scene.
        private void Vanilla(string name, params Type[] components)
        {
            if (ZNetScene.instance.GetPrefab(name) != null) return;
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            _made.Add(holder);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform);
            foreach (var type in components) prefab.AddComponent(type);
            ZNetScene.instance.m_prefabs.Add(prefab);
            _undo.Add(() =>
            {
                ZNetScene.instance.m_prefabs.Remove(prefab);
                ZNetScene.instance.m_namedPrefabs.Remove(prefab.name.GetStableHashCode());
            });
        }

        private int Bombers() => Character.GetAllCharacters().Count(c => !_before.Contains(c) && c.GetComponent<Bomber>() != null);

        [Fact]
        public void TheRiftReleasesItsBombersOneAnIntervalUpToItsCount()
        {
            Vanilla("Skeleton_Friendly", typeof(ZNetView), typeof(MonsterAI), typeof(Humanoid), typeof(Tameable));
            Vanilla("skeleton_sword2", typeof(ItemDrop));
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

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The Circle of Eir: cast, it cleanses the allies inside, then heals them once a second up to its share of their health; wild creatures and those outside get nothing.
    [Collection("mod")]
    public class PriestHealTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public PriestHealTests() => Started.Ensure();

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
        }

        private void Set(string key, float value) => _undo.Add(TestWorld.Set("Abilities.Priest", key, value));

        // A wolf, tamed or wild, at half of 100 health this far from the priest, on its own network object.
        private Character Near(float metres, bool tamed)
        {
            var go = new GameObject("Wolf");
            _made.Add(go);
            go.transform.position = Player.m_localPlayer.transform.position + new Vector3(metres, 0f, 0f);
            go.AddComponent<ZNetView>();
            var character = go.AddComponent<Humanoid>();
            character.m_tamed = tamed;
            if (tamed) character.m_faction = Character.Faction.Players;
            character.SetMaxHealth(100f);
            character.SetHealth(50f);
            return character;
        }

        [Fact]
        public void TheCircleCleansesAndHealsTheAlliesInsideOnceASecondUpToItsShare()
        {
            Set("CircleHeal", 200f);
            Set("CircleHealMaxPercent", 20f);
            Set("CircleSeconds", 4f);
            Set("CircleRadius", 8f);
            var ally = Near(5f, tamed: true);
            var poison = ScriptableObject.CreateInstance<SE_Poison>();
            poison.name = "Poison";
            ally.GetSEMan().AddStatusEffect(poison);
            var wild = Near(3f, tamed: false);
            var outside = Near(20f, tamed: true);
            var circle = Abilities.Classes.SelectMany(c => c.Pool).OfType<CircleOfEir>().Single();

            Assert.True(circle.Activate(Player.m_localPlayer));
            Assert.False(ally.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison));
            Host.World.Step(52);
            Assert.Equal(55f, ally.GetHealth(), 3);
            Host.World.Step(300);
            Assert.Equal(new[] { 70f, 50f }, new[] { ally, outside }.Select(c => Mathf.Round(c.GetHealth())));
            // A wild creature's own rules may move its health, but the circle gives it none.
            Assert.True(wild.GetHealth() <= 50f);
        }
    }
}

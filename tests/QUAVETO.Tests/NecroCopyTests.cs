/*
 * Builds bare creatures, each with a ZNetView. For a copy, the summoner's ZDO id and an end time
 * in milliseconds are written into the copy's ZDO. The test then steps the world and checks which
 * copies are left. Dispose destroys through ZNetScene whatever is still alive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // A necromancer's raider copy stays while its summoner is in the world and its time runs, and vanishes after.
    [Collection("mod")]
    public class NecroCopyTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public NecroCopyTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            Host.World.Step();
        }

        private Character Creature(string name, Character summoner, long end)
        {
            var go = new GameObject(name);
            _made.Add(go);
            go.AddComponent<ZNetView>();
            var creature = go.AddComponent<Humanoid>();
            if (summoner != null)
            {
                // As the copy's ZDO comes from the summoner's machine.
                var zdo = go.GetComponent<ZNetView>().GetZDO();
                zdo.Set("quaveto_necroOf", summoner.GetZDOID());
                zdo.Set("quaveto_necroEnd", end);
            }
            return creature;
        }

        [Fact]
        public void ACopyVanishesWhenItsSummonerIsGoneOrItsTimeIsUp()
        {
            var summoner = Creature("Draugr", null, 0L);
            // It ends in 600000 ms, ten minutes, so it outlasts the test; the timed copy ends in
            // 2000 ms, two seconds, well within the 200 frames.
            var lasting = Creature("Greydwarf", summoner, Chieftains.NowMs + 600000L);
            var timed = Creature("Greydwarf", summoner, Chieftains.NowMs + 2000L);
            Host.World.Step(200);
            Assert.True(lasting != null);
            Assert.True(timed == null);
            ZNetScene.instance.Destroy(summoner.gameObject);
            Host.World.Step(60);
            // Once the summoner is destroyed the lasting copy goes too, though its time has not
            // run out.
            Assert.True(lasting == null);
        }
    }
}

/*
 * Builds a bare plant and a bare pickable, each with a ZNetView, and checks the hover text lines
 * the mod adds. A crop shows in yellow how long it has left to grow, but only while its status is
 * healthy. A picked bush shows how long until it grows back. Dispose destroys the objects Made
 * created.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The hover texts tell the time left of a growing crop and of a picked bush growing back.
    [Collection("mod")]
    public class HoverTimersTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        public HoverTimersTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// A new object of this name with a ZNetView and the given component, recorded for Dispose.
        /// </summary>
        private T Made<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            _made.Add(go);
            go.AddComponent<ZNetView>();
            return go.AddComponent<T>();
        }

        [Fact]
        public void AHealthyCropTellsWhenItIsGrownAnUnhealthyOneDoesNot()
        {
            var plant = Made<Plant>("sapling_barley");
            plant.m_growTime = 3600f;
            // A 3600-second grow time on a new plant shows as "1h 00m".
            Assert.Equal("sapling_barley\n<color=yellow>Grown in 1h 00m</color>", plant.GetHoverText());
            // m_status is private, so Traverse sets it to NoSun.
            Traverse.Create(plant).Field("m_status").SetValue(Plant.Status.NoSun);
            Assert.Equal("sapling_barley", plant.GetHoverText());
        }

        [Fact]
        public void APickedBushTellsWhenItGrowsBack()
        {
            var bush = Made<Pickable>("RaspberryBush");
            bush.m_respawnTimeMinutes = 10f;
            // A bush that has not been picked gets no timer line.
            Assert.DoesNotContain("Grows back", bush.GetHoverText());
            bush.SetPicked(true);
            // A ten-minute respawn shows as "10m 00s", and StartsWith allows more text after it.
            Assert.StartsWith("RaspberryBush\n<color=yellow>Grows back in 10m 00s</color>", bush.GetHoverText());
        }
    }
}

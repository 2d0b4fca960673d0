/*
 * Registers a throwaway effect prefab, tagged with an empty marker component, so that
 * AbilityFx.Play can find it by name. The test then counts marker instances to see where an effect
 * was drawn and whether it was drawn at all. Dispose destroys every drawn copy, removes the prefab
 * from both scene lookups and destroys the holder, so later tests in the shared collection start
 * clean.
 */
using System;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // An ability's effect goes over the network to every client and is drawn where it went off, within 200 m.
    [Collection("mod")]
    public class AbilityFxTests : IDisposable
    {
        private const string Name = "vfx_QuavetoTestFx";
        /// <summary>
        /// Kept inactive, and FindObjectsByType skips inactive objects by default, so the prefab's
        /// own FxMark is never counted. Only drawn copies are found.
        /// </summary>
        private readonly GameObject _holder = new GameObject("Prefabs");
        private readonly GameObject _prefab;

        /// <summary>
        /// Empty marker component: finding it is how the test counts drawn effects.
        /// </summary>
        public sealed class FxMark : MonoBehaviour { }

        public AbilityFxTests()
        {
            Started.Ensure();
            _holder.SetActive(false);
            _prefab = new GameObject(Name);
            _prefab.transform.SetParent(_holder.transform);
            _prefab.AddComponent<FxMark>();
            ZNetScene.instance.m_prefabs.Add(_prefab);
        }

        public void Dispose()
        {
            foreach (var mark in UnityEngine.Object.FindObjectsByType<FxMark>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(mark.gameObject);
            ZNetScene.instance.m_prefabs.Remove(_prefab);
            // The name's stable hash is dropped from the named-prefab table as well, so no later
            // lookup by this name can reach the destroyed prefab.
            ZNetScene.instance.m_namedPrefabs.Remove(Name.GetStableHashCode());
            UnityEngine.Object.Destroy(_holder);
        }

        /// <summary>
        /// Offset along world +z from the local player. 150 lies inside the 200 m reach and 250
        /// lies beyond it.
        /// </summary>
        private static Vector3 Ahead(float metres) => Player.m_localPlayer.transform.position + new Vector3(0f, 0f, metres);

        [Fact]
        public void AnEffectIsDrawnWhereItWentOffOnlyNearThePlayer()
        {
            // The second, unknown name is passed too, yet exactly one copy is expected, so the
            // unknown name draws nothing.
            AbilityFx.Play(Ahead(150f), Quaternion.identity, Name, "vfx_QuavetoNoSuchFx");
            var drawn = UnityEngine.Object.FindObjectsByType<FxMark>(FindObjectsSortMode.None);
            Assert.Equal(Ahead(150f), Assert.Single(drawn).transform.position);
            // At 250 m the count stays at one, the copy from the first call, so nothing new is
            // drawn.
            AbilityFx.Play(Ahead(250f), Quaternion.identity, Name);
            Assert.Single(UnityEngine.Object.FindObjectsByType<FxMark>(FindObjectsSortMode.None));
        }
    }
}

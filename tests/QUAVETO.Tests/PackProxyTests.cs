/*
 * Makes a Container as a child of a crate object, adds a PackProxy to the crate, and calls the
 * proxy through the Interactable interface, before and after its Target is set.
 */
using System;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The lox-pack crate's proxy: using it opens the crate's container, and items are not used on it.
    [Collection("mod")]
    public class PackProxyTests : IDisposable
    {
        private readonly GameObject _crate;

        public PackProxyTests()
        {
            Started.Ensure();
            _crate = new GameObject("Crate");
        }

        /// <summary>
        /// The chest is a child of the crate, so destroying the crate takes the chest with it.
        /// </summary>
        public void Dispose() => UnityEngine.Object.Destroy(_crate);

        [Fact]
        public void UsingTheCrateOpensItsContainerAndItemsAreRefused()
        {
            var chest = new GameObject("Chest").AddComponent<Container>();
            chest.transform.SetParent(_crate.transform);
            var proxy = _crate.AddComponent<PackProxy>();
            Interactable crate = proxy;
            // With no Target set yet, the interaction fails.
            Assert.False(crate.Interact(Player.m_localPlayer, false, false));
            proxy.Target = chest;
            Assert.True(crate.Interact(Player.m_localPlayer, false, false));
            Assert.True(chest.IsInUse());
            // An item used on the crate is refused even once the Target is set.
            Assert.False(crate.UseItem(Player.m_localPlayer, new ItemDrop.ItemData()));
        }
    }
}

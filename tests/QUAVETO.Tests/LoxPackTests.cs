using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The Pack Saddle on a tamed lox: putting it on, the slow of its load and the load falling at its death.
    [Collection("mod")]
    public class LoxPackTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public LoxPackTests() => Started.Ensure();

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            Host.World.Step();
        }

        private void Set<T>(string key, T value) => _undo.Add(TestWorld.Set("Beastmaster", key, value));

        // A lox of the scene's prefab 5 m ahead.
        private Character Lox()
        {
            var lox = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"), Player.m_localPlayer.transform.position + new Vector3(0f, 0f, 5f), Quaternion.identity);
            _made.Add(lox);
            // The pack's holder goes first, while it still knows its beast, so the beast is not left listed.
            _undo.Add(() => { UnityEngine.Object.Destroy(lox.GetComponent<LoxPackHolder>()); Host.World.Step(); });
            Host.World.Step();
            return lox.GetComponent<Character>();
        }

        // The Pack Saddle in the player's inventory.
        private static ItemDrop.ItemData Pack() => Player.m_localPlayer.GetInventory().AddItem("QUAVETO_LoxPack", 1, 1, 0, 0L, "");

        [Fact]
        public void APackGoesOnlyOnATamedBeastAndItsLoadSlowsItAndFallsAtItsDeath()
        {
            Set("LoxPackSlowFromWeight", 300f);
            Set("LoxPackSlowFullWeight", 1500f);
            Set("LoxPackMinSpeedPercent", 50f);
            var lox = Lox();
            var inventory = Player.m_localPlayer.GetInventory();
            var pack = Pack();
            _undo.Add(() => inventory.GetAllItems().Remove(pack));

            Assert.True(lox.GetComponent<Tameable>().UseItem(Player.m_localPlayer, pack));
            Assert.Contains(pack, inventory.GetAllItems());
            lox.SetTamed(true);
            lox.GetComponent<Tameable>().UseItem(Player.m_localPlayer, pack);
            Assert.DoesNotContain(pack, inventory.GetAllItems());

            // 900 kg: halfway from 300 to 1500 kg, halfway to half speed.
            var crate = lox.GetComponentInChildren<Container>(true);
            var load = new ItemDrop.ItemData();
            load.m_shared.m_weight = 900f;
            crate.GetInventory().AddItem(load);
            Host.World.Step(30);
            Assert.Equal(0.75f, lox.GetJogSpeedFactor(), 3);

            lox.Damage(new HitData { m_damage = { m_blunt = 100000f } });
            Assert.Equal(0, crate.GetInventory().NrOfItems());
        }

        [Fact]
        public void AnOpenCrateStaysOpenWithinItsCloseDistanceAndClosesBeyondIt()
        {
            Set("LoxPackCloseDistance", 8f);
            var lox = Lox();
            lox.SetTamed(true);
            lox.GetComponent<Tameable>().UseItem(Player.m_localPlayer, Pack());
            var crate = lox.GetComponentInChildren<Container>(true);
            var player = Player.m_localPlayer;
            var home = player.transform.position;
            _undo.Add(() => { InventoryGui.instance.Hide(); player.transform.position = home; });

            // 6 m away: farther than a chest's window reaches, within the crate's.
            player.transform.position = crate.transform.position + new Vector3(0f, 0f, -6f);
            Assert.True(player.Interact(crate.gameObject, false, false));
            Host.World.Step();
            Assert.True(InventoryGui.IsVisible());
            player.transform.position = crate.transform.position + new Vector3(0f, 0f, -10f);
            Host.World.Step();
            Assert.False(InventoryGui.IsVisible());
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The beastmaster's pack: holding Use on an own tamed combat beast stores it as an essence (a short press calls it instead), and its loss drops the essence.
    [Collection("mod")]
    public class BeastPackTests : IDisposable
    {
        private static readonly Vector3 Far = new Vector3(3000f, 40f, 4000f);
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public BeastPackTests() => Started.Ensure();

        public void Dispose()
        {
            TestWorld.Undo(_undo);
            foreach (var go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            Host.World.Step();
        }

        // The player wears the beastmaster's amulet.
        private void Beastmaster() => TestWorld.WearAmulet(_undo, "beastmaster");

        // A wolf tamed by the player, near it.
        private GameObject Wolf()
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), Player.m_localPlayer.transform.position + new Vector3(0f, 0f, 3f), Quaternion.identity);
            _made.Add(go);
            go.GetComponent<Humanoid>().SetTamed(true);
            go.GetComponent<ZNetView>().GetZDO().Set(BeastTaming.OwnerKey, Player.m_localPlayer.GetPlayerID());
            Host.World.Step();
            return go;
        }

        [Fact]
        public void HoldingUseOnAnOwnTamedWolfStoresItAndItsLossDropsIt()
        {
            var player = Player.m_localPlayer;
            var data = player.m_customData;
            string before = data.TryGetValue("quaveto_pack", out var kept) ? kept : null;
            if (!data.ContainsKey("quaveto_packEpoch")) _undo.Add(() => data.Remove("quaveto_packEpoch"));
            Beastmaster();
            var wolf = Wolf();
            player.m_hovering = wolf;
            _undo.Add(() => { player.m_hovering = null; ZInput.m_heldButtons.Remove("Use"); });

            // Use pressed and held on the wolf.
            wolf.GetComponent<Tameable>().Interact(player, false, false);
            ZInput.m_heldButtons.Add("Use");
            Host.World.Step(60);
            Assert.True(wolf == null);
            Assert.StartsWith("Wolf;1;0;", data["quaveto_pack"]);

            // The wolf, summoned again, dies away: its owner reports the essence lost.
            string token = data["quaveto_pack"].Split(';')[4];
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "QUAVETO_EssenceLost", player.GetPlayerID(), token);
            Assert.Equal(before, data.TryGetValue("quaveto_pack", out var after) ? after : null);
        }

        [Fact]
        public void AShortUsePressOnAnOwnTamedWolfCallsItToFollowInstead()
        {
            var player = Player.m_localPlayer;
            Beastmaster();
            var wolf = Wolf();
            wolf.GetComponent<Tameable>().m_commandable = true;
            player.m_hovering = wolf;
            _undo.Add(() => { player.m_hovering = null; ZInput.m_heldButtons.Remove("Use"); });

            // Use pressed on the wolf and let go before the hold is up.
            wolf.GetComponent<Tameable>().Interact(player, false, false);
            ZInput.m_heldButtons.Add("Use");
            Host.World.Step(5);
            ZInput.m_heldButtons.Remove("Use");
            Host.World.Step(60);
            Assert.True(wolf != null);
            Assert.Same(player.gameObject, wolf.GetComponent<MonsterAI>().GetFollowTarget());
        }
    }
}

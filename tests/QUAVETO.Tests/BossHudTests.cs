/*
 * Spawns Eikthyr five units from the player and steps once so the enemy HUD builds its bar. It
 * then lists the spell slots under the bar's name. The boss is destroyed and the world stepped in
 * finally, so no boss is left for later tests.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [BossAbilities] ShowTimers: a boss's bar carries its spells with their timers.
    [Collection("mod")]
    public class BossHudTests
    {
        public BossHudTests() => Started.Ensure();

        [Fact]
        public void ABossNearThePlayerShowsItsSpellsWithTheirTimersOnItsBar()
        {
            var boss = TestWorld.Creature("Eikthyr", Player.m_localPlayer.transform.position + new Vector3(5f, 0f, 0f));
            try
            {
                Host.World.Step();
                // The first EnemyHud found is used, and its bar for this boss is read from its map
                // keyed by character.
                var bar = Object.FindObjectsByType<EnemyHud>(FindObjectsSortMode.None)[0].m_huds[boss];
                var spells = bar.m_name.transform.Find("quaveto_boss_spells");
                // Eikthyr's spells, each in its slot with its timer.
                Assert.Equal(new[] { "slot_Lightning", "slot_GravityField", "slot_DoubleCast" },
                    Enumerable.Range(0, spells.childCount).Select(spells.GetChild).Where(slot => slot.name.StartsWith("slot_") && slot.GetComponentInChildren<TMP_Text>() != null).Select(slot => slot.name));
            }
            finally
            {
                Object.Destroy(boss.gameObject);
                Host.World.Step();
            }
        }
    }
}

/*
 * With CreatureHealthNumbers on, hurts a greydwarf next to the player. It then checks that the
 * TMP_Text child quaveto_health_numbers on the creature's EnemyHud bar reads current and maximum
 * health, each rounded up, as "current / max". The using block puts the setting back, and the
 * finally destroys the creature and steps once.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Hud] CreatureHealthNumbers: a creature's bar shows its health as figures.
    [Collection("mod")]
    public class HealthNumbersTests
    {
        public HealthNumbersTests() => Started.Ensure();

        [Fact]
        public void ACreatureNearThePlayerShowsItsHealthOnItsBar()
        {
            using (TestWorld.SetUntilDisposed("Hud", "CreatureHealthNumbers", true))
            {
                var creature = TestWorld.Creature("Greydwarf", Player.m_localPlayer.transform.position + new Vector3(3f, 0f, 0f));
                try
                {
                    // Five blunt damage makes the two figures differ.
                    creature.Damage(new HitData { m_damage = { m_blunt = 5f } });
                    // One step lets the hud refresh its text.
                    Host.World.Step();
                    var bar = EnemyHudOf(creature).m_gui.transform.Find("quaveto_health_numbers").GetComponent<TMP_Text>();
                    Assert.Equal(Mathf.CeilToInt(creature.GetHealth()) + " / " + Mathf.CeilToInt(creature.GetMaxHealth()), bar.text);
                    Assert.True(creature.GetHealth() < creature.GetMaxHealth());
                }
                finally
                {
                    Object.Destroy(creature.gameObject);
                    Host.World.Step();
                }
            }
        }

        /// <summary>
        /// The creature's bar from the first EnemyHud in the scene; the lookup fails if the
        /// creature has no bar.
        /// </summary>
        private static EnemyHud.HudData EnemyHudOf(Character creature) =>
            Object.FindObjectsByType<EnemyHud>(FindObjectsSortMode.None)[0].m_huds[creature];
    }
}

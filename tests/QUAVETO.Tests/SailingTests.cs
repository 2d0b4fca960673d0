/*
 * Builds a Karve with a rudder in the host world and checks Sailing in both directions. Steering
 * trains the skill only when the sail is up and the player moves fast enough. A skilled user's
 * ship gets stronger forces for the length of one CustomFixedUpdate. The first test moves the
 * player by hand between world steps, and the second patches the ship update with a static postfix
 * that copies the forces into a shared static tuple. Each test puts back the skill level,
 * controller or patch it changed.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // [Sailing]: steering a moving ship trains the skill, and the skill speeds up the ship its owner steers.
    [Collection("mod")]
    public class SailingTests : IDisposable
    {
        private readonly Ship _ship;
        private readonly Skills _skills;

        public SailingTests()
        {
            Started.Ensure();
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"));
            _ship = go.GetComponent<Ship>();
            // The ship gets its own ShipControlls child, so the tests can make the player its
            // controller or set its user.
            var rudder = new GameObject("Rudder").AddComponent<ShipControlls>();
            rudder.transform.SetParent(go.transform);
            _ship.m_shipControlls = rudder;
            _skills = Player.m_localPlayer.GetSkills();
        }

        public void Dispose() => UnityEngine.Object.Destroy(_ship.gameObject);

        // The player at the helm for this many frames, carried along at this speed.
        private void Steer(int frames, float metresPerSecond)
        {
            var player = Player.m_localPlayer;
            for (int i = 0; i < frames; i++)
            {
                // Each frame shifts the player by speed times 0.02, so 5 m/s over 160 frames moves
                // it 16 metres along x.
                player.transform.position += new Vector3(metresPerSecond * 0.02f, 0f, 0f);
                Host.World.Step();
            }
        }

        [Fact]
        public void SteeringAMovingShipTrainsTheSkill()
        {
            var player = Player.m_localPlayer;
            var home = player.transform.position;
            float level = _skills.GetSkillLevel(Sailing.Skill);
            var controls = player.m_doodadController;
            // With the ship's controls as the player's doodad controller, the player counts as
            // steering this ship; the old controller comes back in finally.
            player.m_doodadController = _ship.m_shipControlls;
            try
            {
                // With the sail down, or drifting too slowly, nothing is trained.
                Steer(160, 5f);
                Steer(60, 0f);
                // m_speed is private, so Traverse sets it; Full puts the sail up, which leaves
                // speed as the only gate for the 0.2 m/s run.
                Traverse.Create(_ship).Field("m_speed").SetValue(Ship.Speed.Full);
                Steer(160, 0.2f);
                Assert.Equal(level, _skills.GetSkillLevel(Sailing.Skill));
                Steer(160, 5f);
                Assert.True(_skills.GetSkillLevel(Sailing.Skill) > level + 1.5f);
            }
            finally
            {
                player.m_doodadController = controls;
                player.transform.position = home;
                // After training, level minus the current level is negative, so this RaiseSkill
                // returns the skill to where it began.
                _skills.RaiseSkill(Sailing.Skill, level - _skills.GetSkillLevel(Sailing.Skill));
                Host.World.Step(60);
            }
        }

        private static (float Sail, float Oars, float Drag) _seen;

        // Sees the forces the game's ship update works with.
        private static void SeeForces(Ship __instance) => _seen = (__instance.m_sailForceFactor, __instance.m_backwardForce, __instance.m_dampingForward);

        [Fact]
        public void TheShipOfASkilledHelmsmanGoesFasterForItsUpdateOnly()
        {
            var player = Player.m_localPlayer;
            // Setting m_user to the player's ID makes the player the ship's user, whose Sailing
            // level decides the boost.
            Traverse.Create(_ship.m_shipControlls).Field("m_user").SetValue(player.GetPlayerID());
            var harmony = new Harmony("quaveto.tests.sailing");
            var update = AccessTools.Method(typeof(Ship), nameof(Ship.CustomFixedUpdate));
            var see = AccessTools.Method(typeof(SailingTests), nameof(SeeForces));
            harmony.Patch(update, postfix: new HarmonyMethod(see));
            var putBack = TestWorld.SetSkill(Sailing.Skill, 50f);
            try
            {
                // Level 50 of the default 50% at 100.
                _ship.CustomFixedUpdate(0.02f);
                // 1 + 0.5 × 50/100 gives 1.25: the sail 0.1 becomes 0.125, the oars 50 become 62.5
                // and the drag 0.01 drops to 0.008.
                Assert.Equal(0.1f * 1.25f, _seen.Sail, 4);
                Assert.Equal(50f * 1.25f, _seen.Oars, 3);
                Assert.Equal(0.01f / 1.25f, _seen.Drag, 5);
                // After the update the fields are back at the Karve's 0.1, 50 and 0.01, so the
                // boost lasts only through the update.
                Assert.Equal((0.1f, 50f, 0.01f), (_ship.m_sailForceFactor, _ship.m_backwardForce, _ship.m_dampingForward));
            }
            finally
            {
                // Unpatching by method takes only this postfix off CustomFixedUpdate.
                harmony.Unpatch(update, see);
                putBack();
            }
        }
    }
}

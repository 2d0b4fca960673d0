/*
 * Drives one Bonecaller's spellcasting on the client that owns it. Every quarter second Update
 * checks whether the AI's target is alive and within Bonecaller.Range, then starts the first due
 * spell in the order rift, raise, shot. Begin starts a timed cast and UpdateCast finishes it. Go
 * releases the spell and sets a pause before the next one. The static Casting map is shared with
 * the Harmony prefix on MonsterAI.UpdateAI, which skips the AI of any registered caster so it
 * stands still and faces its aim point.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // ===============================================================
    //  Bonecaller casting: while a target is in range the caster
    //  stands still for a short cast, then opens a rift, raises
    //  minions or shoots; a short gap follows every spell.
    // ===============================================================
    internal sealed class BonecallerBrain : MonoBehaviour
    {
        /// <summary>
        /// Holds each AI that is in a timed cast. Begin adds entries, StopCast and OnDestroy remove
        /// them, and HoldPatch reads them.
        /// </summary>
        private static readonly Dictionary<MonsterAI, BonecallerBrain> Casting =
            new Dictionary<MonsterAI, BonecallerBrain>();
        private static readonly Color Green = new Color(0.45f, 1f, 0.55f);

        private Character _character;
        private ZNetView  _view;
        private MonsterAI _ai;
        private bool  _engaged;
        /// <summary>
        /// These three due times only move forward: Mathf.Max on engaging and a fresh cooldown
        /// after each cast.
        /// </summary>
        private float _raiseAt;
        private float _shotAt;
        private float _riftAt;
        private float _gapUntil;
        private float _nextCheck;
        /// <summary>
        /// Set only during a timed cast. Update checks it first so a running cast skips the
        /// quarter-second throttle and the target checks.
        /// </summary>
        private Action  _cast;
        private float   _castUntil;
        private float   _nextTrigger;
        private Vector3 _face;
        /// <summary>
        /// Kept oldest first so Raise can crumble from the front.
        /// </summary>
        private readonly List<Character> _raised = new List<Character>();

        private void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
        }

        private void OnDestroy()
        {
            if (_ai != null)
                Casting.Remove(_ai);
        }

        private bool Owner => _view != null && _view.IsValid() && _view.IsOwner();

        private void Update()
        {
            if (_cast != null)
            {
                UpdateCast();
                return;
            }
            if (Time.time < _nextCheck)
                return;
            _nextCheck = Time.time + 0.25f;
            // Losing ownership or dying clears _engaged, so the opening delays apply again on the
            // next engagement. Turning the feature off does the same.
            if (_character == null || _ai == null || !Owner || _character.IsDead() || !Bonecaller.On)
            {
                _engaged = false;
                return;
            }
            Character target = _ai.GetTargetCreature();
            if (target == null || target.IsDead() ||
                Vector3.Distance(target.transform.position, transform.position) > Bonecaller.Range)
            {
                _engaged = false;
                return;
            }
            if (!_engaged)
            {
                _engaged = true;
                // First sight of a target pushes the spells at least 2, 4 and 8 seconds out. Max
                // keeps a longer pending cooldown from being cut short by re-engaging.
                _raiseAt = Mathf.Max(_raiseAt, Time.time + 2f);
                _shotAt = Mathf.Max(_shotAt, Time.time + 4f);
                _riftAt = Mathf.Max(_riftAt, Time.time + 8f);
            }
            // Waits out the pause after a spell and any ordinary attack in progress.
            if (Time.time < _gapUntil || _character.InAttack())
                return;

            float speed = SpecialRaids.SpeedFactor(_character);
            Vector3 aim = target.GetCenterPoint();
            if (Time.time >= _riftAt)
            {
                float cast = Mathf.Clamp(Bonecaller.RiftCast?.Value ?? 3f, 0f, 10f);
                // Only the cooldown is floored at 1 s and divided by speed; the cast time is not.
                // Example: cast 3, cooldown 40, speed 2 gives the next rift at now + 3 + 20 = now
                // + 23.
                _riftAt = Time.time + cast + Mathf.Max(1f, Bonecaller.RiftCooldown?.Value ?? 40f) / speed;
                Begin(cast, aim, new[] { "fx_DvergerMage_Nova_start", "fx_JotunWitch_MagicBlast_Charge" }, 1f,
                    () => Bonecaller.OpenRift(_character, aim));
                return;
            }
            if (Time.time >= _raiseAt)
            {
                float cast = Mathf.Clamp(Bonecaller.RaiseCast?.Value ?? 2f, 0f, 10f);
                _raiseAt = Time.time + cast + Mathf.Max(1f, Bonecaller.RaiseCooldown?.Value ?? 15f) / speed;
                Begin(cast, aim, new[] { "fx_Bonemass_aoe_start" }, 0.6f, Raise);
                return;
            }
            if (Time.time >= _shotAt)
            {
                float cast = Mathf.Clamp(Bonecaller.ShotCast?.Value ?? 1.5f, 0f, 10f);
                _shotAt = Time.time + cast + Mathf.Max(1f, Bonecaller.ArrowCooldown?.Value ?? 15f) / speed;
                Begin(cast, aim, new[] { "fx_JotunWitch_MagicBlast_Charge" }, 0.6f,
                    () => Bonecaller.Shoot(_character, target != null && !target.IsDead() ? target : null, aim));
            }
        }

        // ---------------------------------------------------------------
        //  Casting: stand still, glow, then let the spell go
        // ---------------------------------------------------------------

        private void Begin(float seconds, Vector3 face, string[] glow, float glowScale, Action then)
        {
            // A zero-length cast fires at once, with no glow, no animation and no hold.
            if (seconds <= 0f)
            {
                Go(then);
                return;
            }
            _cast = then;
            _castUntil = Time.time + seconds;
            _face = face;
            if (_ai != null)
                Casting[_ai] = this;
            Animate();
            // While the cast lasts, the cast trigger is sent again every 1.2 s.
            _nextTrigger = Time.time + 1.2f;
            Vector3 center = _character.GetCenterPoint();
            foreach (string fx in glow)
                WorldFx.Copy(fx, center, transform.eulerAngles.y, glowScale, seconds + 0.5f);
            WorldFx.FlashAll(center, Green, 8f, 3f, seconds);
        }

        private void UpdateCast()
        {
            // If the caster dies or ownership is lost, the cast is dropped unfired. No pause is
            // set, because Go is not called.
            if (_character == null || !Owner || _character.IsDead())
            {
                StopCast();
                return;
            }
            if (Time.time >= _nextTrigger)
            {
                _nextTrigger = Time.time + 1.2f;
                Animate();
            }
            if (Time.time >= _castUntil)
            {
                // The spell is copied first because StopCast clears _cast.
                Action spell = _cast;
                StopCast();
                Go(spell);
            }
        }

        private void Go(Action then)
        {
            try
            {
                // A failing spell is only logged. The pause below is still set.
                then?.Invoke();
            }
            catch (Exception e)
            {
                Shared.Log.LogWarning("QUAVETO: a Bonecaller spell failed: " + e.Message);
            }
            _gapUntil = Time.time + Bonecaller.CastGap;
        }

        private void StopCast()
        {
            _cast = null;
            _castUntil = 0f;
            if (_ai != null)
                Casting.Remove(_ai);
        }

        private void Animate()
        {
            string trigger = Shared.CastTrigger(_character);
            if (!string.IsNullOrEmpty(trigger))
                _character.GetZAnim()?.SetTrigger(trigger);
        }

        private void HoldStill()
        {
            _character.SetMoveDir(Vector3.zero);
            Vector3 look = _face - transform.position;
            // Only horizontal facing is used. The turn is skipped when the aim point is within 0.1
            // m of the caster, where normalizing would be unreliable.
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f)
                _character.SetLookDir(look.normalized, 0f);
        }

        // ---------------------------------------------------------------
        //  Raise minions beside the caster, oldest crumble past the limit
        // ---------------------------------------------------------------

        private void Raise()
        {
            int count = Mathf.Clamp(Bonecaller.RaiseCount?.Value ?? 2, 1, 10);
            string allyId = Bonecaller.AllyIdOf(_character);
            for (int i = 0; i < count; i++)
            {
                // Minions are placed symmetrically: count 3 gives offsets −2, 0, 2, and count 2
                // gives −1, 1.
                Character minion = Bonecaller.Minion(_character, Bonecaller.Beside(_character, (i - (count - 1) / 2f) * 2f), allyId);
                if (minion != null)
                    _raised.Add(minion);
            }
            // Dead or destroyed minions are pruned before the limit is applied, so only living
            // ones count.
            _raised.RemoveAll(minion => minion == null || minion.IsDead());
            int limit = Mathf.Clamp(Bonecaller.RaiseLimit?.Value ?? 2, 1, 20);
            // Example: with a limit of 2 and three living minions, the first-raised one crumbles.
            while (_raised.Count > limit)
            {
                Bomber.Crumble(_raised[0]);
                _raised.RemoveAt(0);
            }
        }

        // While casting, the monster AI is skipped so the caster stays put.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class HoldPatch
        {
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                // The empty-map check avoids a lookup on every monster's update when no one is
                // casting.
                if (Casting.Count == 0 || !Casting.TryGetValue(__instance, out BonecallerBrain brain) ||
                    brain == null || brain._character == null)
                    return true;
                brain.HoldStill();
                // Returning false skips the original UpdateAI, and __result reports success in its
                // place.
                __result = true;
                return false;
            }
        }
    }
}

/*
 * Runs a Bonecaller's spellcasting on the client that owns it. Every quarter second Update checks
 * the AI's target, and when a live foe is in range it starts the first spell whose timer is due.
 * Begin puts the brain in a static map, and a Harmony prefix on MonsterAI.UpdateAI checks that map
 * and skips the AI while a wind-up runs, so the creature only stands and faces its aim. UpdateCast
 * repeats the cast animation every 1.2 seconds. When the wind-up ends it clears the hold and runs
 * the spell through Go, which sets a gap before the next spell may start.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// A Bonecaller's own mind. By sight of a foe in range it winds up a spell,
    /// standing still while it does: a rift opened at the foe, a call that raises
    /// the dead beside it, or a bolt thrown at the foe.
    /// </summary>
    internal sealed class BonecallerBrain : MonoBehaviour
    {
        private Character _c;
        private ZNetView _view;
        private MonsterAI _ai;

        private bool _engaged;
        private float _raiseAt, _shotAt, _riftAt;
        private float _gapUntil;
        private float _nextCheck;

        // while a motion runs, NOTHING else drives the creature: no wander, no walk
        // to the foe. The fight resumes the instant it ends.
        private static readonly Dictionary<MonsterAI, BonecallerBrain> Casting = new Dictionary<MonsterAI, BonecallerBrain>();
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class HoldPatch
        {
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                // Creatures that are not casting fall through to the normal AI; the Count check
                // avoids the lookup in the common case.
                if (Casting.Count == 0 || !Casting.TryGetValue(__instance, out var b)
                    || b == null || b._c == null) return true;
                b.HoldStill();
                // Returning false skips the original UpdateAI for this frame, and __result reports
                // true in its place.
                __result = true;
                return false;
            }
        }

        private Action _cast;
        private float _castUntil;
        private float _nextTrigger;
        private Vector3 _face;
        private static readonly Color Green = new Color(0.45f, 1f, 0.55f);

        private void Awake()
        {
            _c = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
        }

        private void OnDestroy() { if (_ai != null) Casting.Remove(_ai); }

        private bool Owner => _view != null && _view.IsValid() && _view.IsOwner();

        private void Update()
        {
            if (_cast != null) { UpdateCast(); return; }
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.25f;
            // Only the network owner picks spells. Losing ownership, dying or the feature turning
            // off clears engagement, so the first-sight delays apply again.
            if (_c == null || _ai == null || !Owner || _c.IsDead() || !Bonecaller.On) { _engaged = false; return; }

            var foe = _ai.GetTargetCreature();
            if (foe == null || foe.IsDead() || Vector3.Distance(foe.transform.position, transform.position) > Bonecaller.Range)
            { _engaged = false; return; }

            if (!_engaged)
            {
                _engaged = true;
                // On first sight the timers are pushed at least 2, 4 and 8 seconds out. Max keeps
                // any longer cooldown left over from an earlier fight.
                _raiseAt = Mathf.Max(_raiseAt, Time.time + 2f);
                _shotAt = Mathf.Max(_shotAt, Time.time + 4f);
                _riftAt = Mathf.Max(_riftAt, Time.time + 8f);
            }

            // Nothing is picked while the gap after a spell runs or while a normal attack plays.
            if (Time.time < _gapUntil || _c.InAttack()) return;

            float f = SpecialRaids.SpeedFactor(_c);
            var aim = foe.GetCenterPoint();

            if (Time.time >= _riftAt)
            {
                float wind = Mathf.Clamp(Bonecaller.RiftCast?.Value ?? 3f, 0f, 10f);
                // The cooldown is scaled by the speed factor f and floored at 1 second before
                // scaling. For example, wind 3, cooldown 40 and f 2 put the next rift 3 + 20 = 23
                // seconds away.
                _riftAt = Time.time + wind + Mathf.Max(1f, Bonecaller.RiftCooldown?.Value ?? 40f) / f;
                Begin(wind, aim, new[] { "fx_DvergerMage_Nova_start", "fx_JotunWitch_MagicBlast_Charge" }, 1f,
                    () => Bonecaller.OpenRift(_c, aim));
                // Returning here starts at most one spell per check, with rift first, then raise,
                // then shot.
                return;
            }
            if (Time.time >= _raiseAt)
            {
                float wind = Mathf.Clamp(Bonecaller.RaiseCast?.Value ?? 2f, 0f, 10f);
                _raiseAt = Time.time + wind + Mathf.Max(1f, Bonecaller.RaiseCooldown?.Value ?? 15f) / f;
                Begin(wind, aim, new[] { "fx_Bonemass_aoe_start" }, 0.6f, () => Raise());
                return;
            }
            if (Time.time >= _shotAt)
            {
                float wind = Mathf.Clamp(Bonecaller.ShotCast?.Value ?? 1.5f, 0f, 10f);
                _shotAt = Time.time + wind + Mathf.Max(1f, Bonecaller.ArrowCooldown?.Value ?? 15f) / f;
                Begin(wind, aim, new[] { "fx_JotunWitch_MagicBlast_Charge" }, 0.6f, () =>
                {
                    // The foe was captured when the spell was picked. If it died during the
                    // wind-up, Shoot gets null and only the aim point.
                    Bonecaller.Shoot(_c, foe != null && !foe.IsDead() ? foe : null, aim);
                });
            }
        }

        private void Begin(float seconds, Vector3 face, string[] glow, float glowScale, Action then)
        {
            // A zero wind-up fires at once, with no hold, animation or glow.
            if (seconds <= 0f) { Go(then); return; }
            _cast = then;
            _castUntil = Time.time + seconds;
            _face = face;
            // This entry is what makes HoldPatch freeze the AI until StopCast removes it.
            if (_ai != null) Casting[_ai] = this;
            Animate();
            _nextTrigger = Time.time + 1.2f;
            var at = _c.GetCenterPoint();
            foreach (string src in glow) WorldFx.Copy(src, at, transform.eulerAngles.y, glowScale, seconds + 0.5f);
            WorldFx.FlashAll(at, Green, lift: 8f, grow: 3f, seconds: seconds);
        }

        private void UpdateCast()
        {
            if (_c == null || !Owner || _c.IsDead()) { StopCast(); return; }
            if (Time.time >= _nextTrigger) { _nextTrigger = Time.time + 1.2f; Animate(); }
            // The action is copied before StopCast clears it. The AI is released before the spell
            // runs.
            if (Time.time >= _castUntil) { var go = _cast; StopCast(); Go(go); }
        }

        private void Go(Action then)
        {
            // A throwing spell is only logged, and the gap is still set, so the brain keeps
            // working.
            try { then?.Invoke(); }
            catch (Exception e) { Shared.Log.LogWarning($"QUAVETO: a Bonecaller spell failed: {e.Message}"); }
            _gapUntil = Time.time + Bonecaller.CastGap;
        }

        private void StopCast()
        {
            _cast = null;
            _castUntil = 0f;
            if (_ai != null) Casting.Remove(_ai);
        }

        private void Animate()
        {
            string trigger = Shared.CastTrigger(_c);
            if (!string.IsNullOrEmpty(trigger)) _c.GetZAnim()?.SetTrigger(trigger);
        }

        private void HoldStill()
        {
            _c.SetMoveDir(Vector3.zero);
            var toward = _face - transform.position; toward.y = 0f;
            // A near-zero direction is skipped so the creature doesn't turn when the aim point is
            // at its own position.
            if (toward.sqrMagnitude > 0.01f) _c.SetLookDir(toward.normalized, 0f);
        }

        /// <summary>
        /// Minions this brain raised, oldest first, used to enforce the live limit.
        /// </summary>
        private readonly List<Character> _raised = new List<Character>();

        private void Raise()
        {
            int n = Mathf.Clamp(Bonecaller.RaiseCount?.Value ?? 2, 1, 10);
            string id = Bonecaller.AllyIdOf(_c);
            for (int i = 0; i < n; i++)
            {
                // The offsets centre the group on the caster, 2 apart: with n = 3, i gives -2, 0
                // and 2.
                var made = Bonecaller.Minion(_c, Bonecaller.Beside(_c, (i - (n - 1) / 2f) * 2f), id);
                if (made != null) _raised.Add(made);
            }
            _raised.RemoveAll(r => r == null || r.IsDead());
            int limit = Mathf.Clamp(Bonecaller.RaiseLimit?.Value ?? 2, 1, 20);
            // Once dead or destroyed minions are dropped, the oldest are crumbled until no more
            // than the limit remain.
            while (_raised.Count > limit) { Bomber.Crumble(_raised[0]); _raised.RemoveAt(0); }
        }
    }
}

/*
 * Runs one chieftain boss from a component on his object. On the owning machine each Update first
 * advances moves already under way (ram, leap, frost aura, and the prepare and windup timers).
 * Then, every half second, it keeps him at full health while flagged, walks him home, lets him
 * leave once his end time has passed, or starts one of his two abilities whose cooldown has run
 * out. A chosen ability runs Cast, then Prepare, then Windup, then GoOff or HailThrow. The static
 * dictionaries below are the state shared with the Harmony patches at the end: Holding, Wanderers,
 * CastSpeeds and Rammers decide whether the game's AI, random walk, animator speed and physics
 * step are overridden for this body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUAVETO
{
    // ============================ CHIEFTAIN ============================
    // A chieftain's own brain: two abilities on their own cooldowns, each cast
    // through a held windup, a home he returns to, and wandering kept to his
    // own land.
    internal sealed class ChieftainBrain : MonoBehaviour
    {
        /// <summary>
        /// Also named by ScalePatch, which turns on initial scale sync for this prefab so that
        /// SetLocalScale in RottenSpew reaches other machines.
        /// </summary>
        private const string SpewPrefab = "bonemass_aoe";
        /// <summary>
        /// Upper bound on how long Prepare waits for him to settle before the move begins anyway.
        /// </summary>
        private const float PrepareSeconds = 1.5f;
        /// <summary>
        /// Enters only CastTime's estimate for Earth Hail; the throws themselves are timed by
        /// windups and HailPause.
        /// </summary>
        private const float ThrowSeconds = 1.5f;

        /// <summary>
        /// Accessors for private game fields and methods; every use checks them for null first, so
        /// a missing member switches off only the feature that needs it.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetRef = Shared.FieldRef<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticTargetRef = Shared.FieldRef<MonsterAI, StaticTarget>("m_targetStatic");
        /// <summary>
        /// Bound to BaseAI.MoveTo(float, Vector3, float, bool); GoHome treats a true result as
        /// having arrived.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveToCall =
            Shared.BindMethod<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
        /// <summary>
        /// These three drive the game's random walk from WanderPatch: the point to walk to, the
        /// timer until the next pick, and whether the point was reached.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> MoveTargetRef = Shared.FieldRef<BaseAI, Vector3>("m_randomMoveTarget");
        private static readonly AccessTools.FieldRef<BaseAI, float> MoveTimerRef = Shared.FieldRef<BaseAI, float>("m_randomMoveUpdateTimer");
        private static readonly AccessTools.FieldRef<BaseAI, bool> MoveReachedRef = Shared.FieldRef<BaseAI, bool>("m_reachedRandomMoveTarget");
        /// <summary>
        /// Both animator accessors matter because CastSpeeds is keyed by the Animator, and the two
        /// patches that reapply the speed reach it through different components.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZSyncAnimation, Animator> SyncAnimatorRef = Shared.FieldRef<ZSyncAnimation, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> EventAnimatorRef = Shared.FieldRef<CharacterAnimEvent, Animator>("m_animator");

        /// <summary>
        /// A brain listed here makes HoldPatch skip MonsterAI.UpdateAI and call Drive instead;
        /// filled by Hold and emptied by Release.
        /// </summary>
        private static readonly Dictionary<MonsterAI, ChieftainBrain> Holding = new Dictionary<MonsterAI, ChieftainBrain>();
        /// <summary>
        /// Filled in Awake for any body with a MonsterAI and cleared in OnDestroy; WanderPatch and
        /// HoldPatch look brains up here.
        /// </summary>
        private static readonly Dictionary<BaseAI, ChieftainBrain> Wanderers = new Dictionary<BaseAI, ChieftainBrain>();
        /// <summary>
        /// The animator speed each slowed cast wants; the speed patches write it back after the
        /// game's own updates.
        /// </summary>
        private static readonly Dictionary<Animator, float> CastSpeeds = new Dictionary<Animator, float>();
        /// <summary>
        /// Bodies in a charge; RamPatch calls PushRam for them every physics step until PushRam
        /// removes them.
        /// </summary>
        private static readonly Dictionary<Character, ChieftainBrain> Rammers = new Dictionary<Character, ChieftainBrain>();
        /// <summary>
        /// Reused by Target, which clears it before each fill, so no new list is made on each call.
        /// </summary>
        private static readonly List<Player> Players = new List<Player>();

        /// <summary>
        /// ZDO keys. CastEnd holds the cast's end time in milliseconds and CastLen its length in
        /// seconds, and every machine reads both. Full and Home are only read here, apart from
        /// OnDamaged writing -1 to Full.
        /// </summary>
        private static readonly int CastEndHash = StringExtensionMethods.GetStableHashCode("quaveto_chiefCast");
        private static readonly int CastLengthHash = StringExtensionMethods.GetStableHashCode("quaveto_chiefCastLen");
        private static readonly int FullHash = StringExtensionMethods.GetStableHashCode("quaveto_chiefFull");
        private static readonly int HomeHash = StringExtensionMethods.GetStableHashCode("quaveto_chiefHome");

        private Character _c;
        private ZNetView _view;
        private MonsterAI _ai;
        private Rigidbody _body;
        private Animator _animator;
        /// <summary>
        /// Filled lazily in Update; it stays null, and Update does nothing, until Chieftains.KindOf
        /// recognises him.
        /// </summary>
        private Chieftains.Kind _kind;
        /// <summary>
        /// Spawn position, used as the fallback for Home when the ZDO holds none.
        /// </summary>
        private Vector3 _home;
        private bool _setUp;
        /// <summary>
        /// True while this brain has changed the animator speed, so UpdateCastAnimation puts it
        /// back to 1 exactly once.
        /// </summary>
        private bool _castSlowed;
        /// <summary>
        /// Prefers the home stored in his ZDO when the view is valid; otherwise it uses the spawn
        /// position from Awake.
        /// </summary>
        private Vector3 Home => _view != null && _view.IsValid() ? _view.GetZDO().GetVec3(HomeHash, _home) : _home;
        private bool Returning => _returnSince >= 0f;
        /// <summary>
        /// Time the walk home began; -1 means he is not returning.
        /// </summary>
        private float _returnSince = -1f;
        /// <summary>
        /// Engagement starts the first cooldowns; it lapses 20 seconds after the last sighting.
        /// </summary>
        private bool _engaged;
        private float _lastSeen;
        /// <summary>
        /// Earliest time any ability may start, which keeps his two abilities apart.
        /// </summary>
        private float _gapUntil;
        /// <summary>
        /// Throttles the decision part of Update to every 0.5 s; _nextLeave throttles the leave
        /// check to every 2 s.
        /// </summary>
        private float _nextCheck;
        private float _nextLeave;
        /// <summary>
        /// Time at which each ability, First (index 0) and Second (index 1), comes off cooldown.
        /// </summary>
        private readonly float[] _ready = new float[2];
        /// <summary>
        /// Target frozen when an ability is chosen; the moves and summons aim at it even if the
        /// AI's target changes.
        /// </summary>
        private Character _target;

        // Ability state machine.
        private float _windupUntil; // set while a move is pending
        /// <summary>
        /// Cleared just before it is invoked, so the action may install a new windup without Busy
        /// counting a stale prepare.
        /// </summary>
        private Action _prepare;    // wait until planted, then begin
        private float _prepareUntil;
        /// <summary>
        /// Pause sets this false, so a plain pause never ends early.
        /// </summary>
        private bool _onThrow;      // the attack animation's hit event may release the windup
        /// <summary>
        /// The continuation that runs when the windup ends; Update clears it before invoking, so
        /// the continuation can chain another.
        /// </summary>
        private Action _pending;

        // Ram.
        private float _baseRun = -1f;
        private float _ramUntil;
        private Vector3 _ramDir;
        /// <summary>
        /// Fixed speed PushRam applies, at least 12 m/s.
        /// </summary>
        private float _ramSpeed;
        /// <summary>
        /// Foes already struck in this charge; cleared when each ram starts.
        /// </summary>
        private readonly HashSet<Character> _ramHit = new HashSet<Character>();

        // Leap (crush).
        private float _leapStart;
        /// <summary>
        /// A leap is active while this is positive; UpdateLeap zeroes it on landing.
        /// </summary>
        private float _leapSeconds;
        private Vector3 _leapFrom;
        private Vector3 _leapTo;
        /// <summary>
        /// Runs once on landing, then is dropped.
        /// </summary>
        private Action _landed;

        // Blizzard: the cloud follows the boss for a few seconds.
        private float _auraUntil;
        /// <summary>
        /// The aura does not count toward Busy, so new abilities may start while the cloud is still
        /// following him.
        /// </summary>
        private float _nextAura;

        private float _ramDamage;
        private bool Owner => _view != null && _view.IsValid() && _view.IsOwner();
        /// <summary>
        /// Aura excluded; any of these keeps a new ability from starting and keeps KeepHome from
        /// starting a walk home.
        /// </summary>
        private bool Busy => _windupUntil > 0f || _prepare != null || Ramming || Leaping;
        private bool Ramming => Time.time < _ramUntil;
        private bool Leaping => _leapSeconds > 0f;

        // Points a monster's AI at a target.
        internal static void SetTarget(MonsterAI ai, Character target)
        {
            // Writes the AI's private target field directly, so the target takes effect without
            // the AI choosing it.
            if (TargetRef != null && ai != null)
                TargetRef(ai) = target;
        }

        /// <summary>
        /// Runs on every machine that loads him; the ownership-dependent work waits for Update.
        /// </summary>
        private void Awake()
        {
            _c = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            _body = GetComponent<Rigidbody>();
            var sync = GetComponent<ZSyncAnimation>();
            // Takes the animator that ZSyncAnimation drives, which is the one CastSyncPatch looks
            // up; it falls back to any child animator.
            _animator = sync != null && SyncAnimatorRef != null ? SyncAnimatorRef(sync) : null;
            _animator = _animator != null ? _animator : GetComponentInChildren<Animator>();
            _home = transform.position;
            // Registers him under his ZDO ID; ThrowPatch relies on this entry to find brains
            // cheaply.
            if (_c != null) Chieftains.Live[_c] = Id;
            if (_c != null) _c.m_onDamaged += OnDamaged;
            if (_ai != null)
            {
                Wanderers[_ai] = this;
                // Zeroing the low-health flee threshold and turning off the fire fear leaves the
                // AI no reason to run from a fight.
                _ai.m_fleeIfLowHealth = 0f;
                _ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                _ai.m_fleeIfNotAlerted = false;
                _ai.m_afraidOfFire = false;
                _ai.m_avoidFire = false;
            }
        }

        /// <summary>
        /// Undoes each registration made in Awake, Hold and Ram, so the static dictionaries never
        /// keep a destroyed brain; RestoreRun also puts back a run speed left tripled by a charge.
        /// </summary>
        private void OnDestroy()
        {
            if (_c != null) _c.m_onDamaged -= OnDamaged;
            Release();
            RestoreRun();
            if (_c != null)
            {
                Chieftains.Live.Remove(_c);
                Rammers.Remove(_c);
            }
            if (_ai != null) Wanderers.Remove(_ai);
            if (_animator != null) CastSpeeds.Remove(_animator);
        }

        private void Update()
        {
            // Runs before the owner check, because every machine must follow the cast times in the
            // ZDO to slow its own animator.
            UpdateCastAnimation();
            // Only the owner decides and casts; anywhere else, or once he is dead, local move
            // state is dropped and the hold is released.
            if (_c == null || !Owner || _c.IsDead())
            {
                Reset();
                return;
            }
            _kind = _kind ?? Chieftains.KindOf(_c);
            if (_kind == null) return;
            // One-time setup on the first owned frame in which his kind is known.
            if (!_setUp && _ai != null)
            {
                _setUp = true;
                // Hunting players is only switched on for the chieftains of a raid.
                _ai.SetHuntPlayer(SpecialRaids.Is(_c) || ChieftainRaid.Is(_c));
                _ai.SetDespawnInDay(false);
            }
            UpdateRam();
            UpdateLeap();
            UpdateAura();

            // The move begins once he is planted or after PrepareSeconds at most, whichever comes
            // first.
            if (_prepare != null && (Settled() || Time.time >= _prepareUntil))
            {
                var begin = _prepare;
                _prepare = null;
                Safe(begin);
            }
            // A windup ends by time, or early through OnThrow. The hold is released only if no ram
            // or leap still needs it, and the continuation may take it again.
            if (_windupUntil > 0f && Time.time >= _windupUntil)
            {
                var then = _pending;
                _pending = null;
                _windupUntil = 0f;
                if (!Busy) Release();
                Safe(then);
            }

            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.5f;
            KeepFull();
            // While he is walking home, nothing else is decided.
            if (KeepHome()) return;

            var target = Target();
            if (Time.time >= _nextLeave)
            {
                _nextLeave = Time.time + 2f;
                if (TimeToLeave(target)) { Leave(); return; }
            }
            if (target == null)
            {
                // If no target is seen for 20 s he disengages, so the next fight rolls fresh
                // opening delays.
                if (_engaged && Time.time - _lastSeen > 20f) _engaged = false;
                return;
            }
            _lastSeen = Time.time;
            if (!_engaged)
            {
                _engaged = true;
                // First casts come a random 3–7 s and 5–10 s after he engages.
                _ready[0] = Time.time + UnityEngine.Random.Range(3f, 7f);
                _ready[1] = Time.time + UnityEngine.Random.Range(5f, 10f);
            }
            // Bonecallers stop here: they get engagement tracking but no abilities from this
            // brain.
            if (Bonecaller.Is(_c)) return;

            // Abilities wait for any running move, for the gap between abilities, and for a target
            // within 45 m.
            if (Busy || Time.time < _gapUntil || Vector3.Distance(target.transform.position, transform.position) > 45f) return;
            bool a = Time.time >= _ready[0], b = Time.time >= _ready[1];
            if (!a && !b) return;
            // When both are ready, a coin flip picks one; otherwise the ready one is taken.
            int which = a && b ? UnityEngine.Random.Range(0, 2) : a ? 0 : 1;
            var ability = which == 0 ? _kind.First : _kind.Second;
            // A config entry, when present, overrides the kind's built-in cooldown.
            float cd = (which == 0 ? _kind.Cooldown1Entry?.Value : _kind.Cooldown2Entry?.Value)
                ?? (which == 0 ? _kind.Cooldown1 : _kind.Cooldown2);
            // The percentage is clamped to 10–1000 and made a factor. Example: setting 200 and
            // raid factor 1 give a speed of 2, so a 20 s cooldown after a 1.5 s cast sets the next
            // ready time 1.5 + 10 = 11.5 s ahead.
            float speed = Mathf.Clamp(_kind.AbilitySpeed?.Value ?? 100f, 10f, 1000f) / 100f
                        * SpecialRaids.SpeedFactor(_c);
            float cast = Chieftains.CastOf(_kind);
            float castTime = CastTime(ability, cast);
            _ready[which] = Time.time + castTime + cd / speed;
            // The gap is at least the cast time plus 2.5 s, and never less than AbilityGap.
            _gapUntil = Time.time + Mathf.Max(castTime + 2.5f, Chieftains.AbilityGap);
            _target = target;
            // Cast only queues the move, so this catch covers setting up the move, not the move
            // going off; Safe guards that part.
            try
            {
                Cast(ability, cast,
                    (which == 0 ? _kind.Damage1Entry?.Value : _kind.Damage2Entry?.Value)
                    ?? (which == 0 ? _kind.Damage1 : _kind.Damage2));
            }
            catch (Exception exception)
            {
                Shared.Log.LogWarning($"QUAVETO: chieftain ability {ability} failed: {exception.Message}");
                Release();
            }
        }

        // Drops any move in progress once he is dead or no longer owned here.
        private void Reset()
        {
            if (_windupUntil > 0f || _prepare != null || _baseRun >= 0f || _leapSeconds > 0f || _auraUntil > 0f)
            {
                _windupUntil = 0f;
                _prepare = null;
                _pending = null;
                _ramUntil = 0f;
                _leapSeconds = 0f;
                _landed = null;
                _auraUntil = 0f;
                _engaged = false;
                RestoreRun();
            }
            Release();
        }

        /// <summary>
        /// Logs a failing continuation instead of letting it break the rest of this Update.
        /// </summary>
        private static void Safe(Action action)
        {
            try { action?.Invoke(); }
            catch (Exception exception) { Shared.Log.LogWarning($"QUAVETO: chieftain ability failed: {exception.Message}"); }
        }

        // ---------------------------------------------------------- state

        private Character Target()
        {
            // Whoever he is fighting, or, once alerted, the nearest player he sees.
            var locked = _ai != null ? _ai.GetTargetCreature() : null;
            if (locked != null && !locked.IsDead()) return locked;
            if (_ai == null || !_ai.IsAlerted()) return null;
            Players.Clear();
            Player.GetPlayersInRange(transform.position, 40f, Players);
            Player nearest = null;
            float best = float.MaxValue;
            foreach (var p in Players)
            {
                float d = Vector3.Distance(p.transform.position, transform.position);
                // Sees is tested only for a player nearer than the best so far, because of the &&
                // order.
                if (!p.IsDead() && d < best && BossSpells.Sees(_c, p)) { best = d; nearest = p; }
            }
            return nearest;
        }

        /// <summary>
        /// Leaves only when an end time (in ms, compared with Chieftains.NowMs) is set and has
        /// passed, he has no target, and he last saw one more than 30 s ago.
        /// </summary>
        private bool TimeToLeave(Character target)
        {
            long end = _view.GetZDO().GetLong("quaveto_chiefEnd", 0);
            return end > 0L && Chieftains.NowMs > end && target == null && Time.time - _lastSeen > 30f;
        }

        /// <summary>
        /// Announces and reports the departure with his wave number (-1 when none is stored), plays
        /// a spawn effect at his feet, and removes him through ZNetScene.
        /// </summary>
        private void Leave()
        {
            var zdo = _view.GetZDO();
            Chieftains.Announce(2, _kind.Key);
            Chieftains.Report(zdo.GetInt("quaveto_chiefWave", -1), _kind.Key, 2);
            AbilityFx.Play(transform.position, Quaternion.identity, new[] { "vfx_spawn" });
            Release();
            ZNetScene.instance?.Destroy(gameObject);
        }

        // While held, his AI is driven from here instead of running itself.
        private void Hold()
        {
            if (_ai != null) Holding[_ai] = this;
        }

        private void Release()
        {
            if (_ai != null) Holding.Remove(_ai);
        }

        // A move begins once he is planted, or after PrepareSeconds at most.
        // Settled = no attack animation driving his body and barely moving.
        private void Prepare(Action begin)
        {
            _prepare = begin;
            _prepareUntil = Time.time + PrepareSeconds;
            Hold();
        }

        /// <summary>
        /// Velocity is compared without its vertical part: 0.36 is 0.6 m/s squared, so falling does
        /// not count as moving.
        /// </summary>
        private bool Settled()
        {
            if (_c.InAttack()) return false;
            var v = _c.GetVelocity();
            v.y = 0f;
            return v.sqrMagnitude < 0.36f;
        }

        // ------------------------------------------------------- windup

        private void Windup(float seconds, ChiefAbility ability, Action then, bool announce = true)
        {
            _onThrow = true;
            bool bar = seconds > 0f;
            _windupUntil = Time.time + (bar ? Mathf.Max(0.05f, seconds) : 3f);
            _pending = then;
            Hold();
            if (bar)
            {
                var zdo = _view.GetZDO();
                zdo.Set(CastEndHash, Chieftains.NowMs + (long)(seconds * 1000f));
                zdo.Set(CastLengthHash, seconds);
            }

            // The body's cast animation, when it has one.
            string trigger = Shared.CastTrigger(_c);
            // A body without a cast trigger just stands through the windup.
            if (!string.IsNullOrEmpty(trigger)) _c.GetZAnim()?.SetTrigger(trigger);
            if (announce) Chieftains.AnnounceCast(_c, _kind, ability);
        }

        /// <summary>
        /// A timed hold without a bar, animation or announcement, which the hit event cannot cut
        /// short.
        /// </summary>
        private void Pause(float seconds, Action then)
        {
            _onThrow = false;
            _windupUntil = Time.time + Mathf.Max(0.05f, seconds);
            _pending = then;
            Hold();
        }

        /// <summary>
        /// While a cast is running, a non-looping clip is slowed so that it spans the cast.
        /// Example: a 1.2 s clip in a 3 s cast plays at 0.4, clamped to 0.05–1. Looping clips or
        /// transitions play at speed 1, and the speed is stored for the patches to reapply.
        /// </summary>
        private void UpdateCastAnimation()
        {
            if (_animator == null || _view == null || !_view.IsValid())
                return;
            long end = _view.GetZDO().GetLong(CastEndHash, 0L);
            float remaining = (end - Chieftains.NowMs) / 1000f;
            if (end <= 0L || remaining <= 0f || _c == null || _c.IsDead())
            {
                if (_castSlowed)
                {
                    _castSlowed = false;
                    CastSpeeds.Remove(_animator);
                    _animator.speed = 1f;
                }
                return;
            }

            _castSlowed = true;
            float speed = 1f;
            if (!_animator.IsInTransition(0))
            {
                var state = _animator.GetCurrentAnimatorStateInfo(0);
                if (!state.loop)
                {
                    // The stored length is used rather than the remaining time, so the speed stays
                    // steady over the whole cast; when no length is stored, the remaining time
                    // serves.
                    float length = _view.GetZDO().GetFloat(CastLengthHash, remaining);
                    speed = Mathf.Clamp(state.length / Mathf.Max(0.1f, length), 0.05f, 1f);
                }
            }
            _animator.speed = speed;
            CastSpeeds[_animator] = speed;
        }

        // The attack animation's own hit event lets a windup go off mid-swing.
        private void OnThrow()
        {
            if (_onThrow && _windupUntil > Time.time && Owner)
                _windupUntil = Time.time; // release on the next Update
        }

        // While the full flag is set he is kept at full health; damage clears it.
        private void KeepFull()
        {
            if (_view.GetZDO().GetFloat(FullHash, -1f) < 0f) return;
            float max = _c.GetMaxHealth();
            if (_c.GetHealth() < max - 0.5f) _c.SetHealth(max);
        }

        private void OnDamaged(float damage, Character attacker)
        {
            // Any real damage ends the full-health guard for good, as the flag is set to -1 and
            // KeepFull only reads it.
            if (damage > 0f && Owner) _view.GetZDO().Set(FullHash, -1f);
        }

        // ------------------------------------------------ returning home

        // A chieftain that drifts beyond his wander radius walks home; after
        // 30 seconds on the way he is put back there.
        private bool KeepHome()
        {
            // The chieftains of a raid have no home and can roam.
            if (SpecialRaids.Is(_c) || ChieftainRaid.Is(_c)) return false;
            var home = Home;
            float distance = Utils.DistanceXZ(home, transform.position);
            float radius = Chieftains.WanderRadius;
            if (!Returning)
            {
                if (Busy || distance <= radius) return false;
                _returnSince = Time.time;
                _target = null;
            }
            if (distance <= Mathf.Max(5f, radius * 0.2f))
            {
                _returnSince = -1f;
                return false;
            }
            if (Time.time - _returnSince > 30f)
            {
                // After 30 s on the way he is placed on the ground at home, half a metre up, with
                // his velocity cleared.
                transform.position = Ground(home) + Vector3.up * 0.5f;
                if (_body != null) _body.linearVelocity = Vector3.zero;
                _returnSince = -1f;
                return false;
            }
            return true;
        }

        // Clears his targets and runs him back to his home.
        private void GoHome(MonsterAI ai, float dt)
        {
            if (TargetRef != null) TargetRef(ai) = null;
            if (StaticTargetRef != null) StaticTargetRef(ai) = null;
            if (MoveToCall == null || !MoveToCall(ai, dt, Home, 2f, true)) return;
            _returnSince = -1f;
        }

        // A point on the loaded ground around his home, anywhere within his
        // wander radius, kept to the land he rules.
        private bool WanderPoint(out Vector3 point)
        {
            var home = Home;
            var kind = _kind ?? Chieftains.KindOf(_c);
            float radius = Chieftains.WanderRadius;
            for (int attempt = 0; attempt < 12 && ZoneSystem.instance != null; attempt++)
            {
                var offset = UnityEngine.Random.insideUnitCircle * radius;
                var spot = home + new Vector3(offset.x, 0f, offset.y);
                if (!ZoneSystem.instance.GetSolidHeight(spot, out float height, 1000) || height < ZoneSystem.instance.m_waterLevel + 0.5f) continue;
                spot.y = height;
                if (kind != null && WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(spot) != kind.Biome) continue;
                point = spot;
                return true;
            }
            point = home;
            return Utils.DistanceXZ(home, transform.position) > 5f;
        }

        // ------------------------------------------------ windup drive

        // While held: a ram steers him along its line; otherwise he stands
        // still and faces his target.
        private void Drive(MonsterAI ai)
        {
            if (Ramming)
            {
                _c.SetMoveDir(_ramDir);
                _c.SetRun(true);
                _c.SetLookDir(_ramDir, 0f);
                return;
            }
            ai.StopMoving();
            var target = _target;
            // Not turned mid-leap, since UpdateLeap places him directly.
            if (target != null && !Leaping)
            {
                var to = target.transform.position - transform.position;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f) _c.SetLookDir(to.normalized, 0f);
            }
        }

        // --------------------------------------------------- helpers

        private float Hit => AffixEffects.MobHit(_c);
        private bool Foe(Character other)
            => other != null && other != _c && !other.IsDead() && BaseAI.IsEnemy(_c, other);

        /// <summary>
        /// Keeps the given height when the ground cannot be read there.
        /// </summary>
        private static Vector3 Ground(Vector3 p)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h, 1000)) p.y = h;
            return p;
        }

        /// <summary>
        /// Three rounds of aiming at where the target will be after the flight time to the last
        /// guess. Example: target 20 m away moving 5 m/s at speed 20 gives t = 1 s, then about 1.03
        /// s for the shifted point. Speed is floored at 1 so t stays finite.
        /// </summary>
        private static Vector3 Lead(Vector3 from, Character target, float speed)
        {
            var aim = target.GetCenterPoint();
            var velocity = target.GetVelocity();
            var point = aim;
            for (int i = 0; i < 3; i++)
            {
                float t = Vector3.Distance(from, point) / Mathf.Max(1f, speed);
                point = aim + velocity * t;
            }
            return point;
        }

        /// <summary>
        /// Always blockable; the push points from the source toward the target.
        /// </summary>
        private void Strike(Character target, HitData.DamageTypes damage, Vector3 from, float push, bool dodgeable)
        {
            var hit = new HitData
            {
                m_damage = damage,
                m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - from).normalized,
                m_pushForce = push,
                m_hitType = HitData.HitType.EnemyHit,
                m_dodgeable = dodgeable,
                m_blockable = true
            };
            hit.SetAttacker(_c);
            target.Damage(hit);
        }

        // Shared buffer for the characters an area move reaches.
        private static readonly List<Character> Around = new List<Character>();
        /// <summary>
        /// Iterates over a copy, so refilling the shared buffer cannot disturb the loop. Status 0
        /// means no status effect.
        /// </summary>
        private void Area(Vector3 center, float radius, HitData.DamageTypes damage, float push, bool dodgeable, int status = 0)
        {
            Around.Clear();
            Character.GetCharactersInRange(center, radius, Around);
            foreach (var other in Around.ToArray())
            {
                if (!Foe(other)) continue;
                Strike(other, damage, center, push, dodgeable);
                if (status != 0) other.GetSEMan()?.AddStatusEffect(status, true, 0, 0f, -1);
            }
        }

        /// <summary>
        /// Returns null when the prefab is missing or has no Projectile, destroying the stray
        /// instance in the second case. A negative gravity keeps the prefab's own, and push is
        /// fixed at 30.
        /// </summary>
        private Projectile Fire(string prefabName, Vector3 from, Vector3 velocity, HitData.DamageTypes damage, float gravity, float ttl)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Shared.Log.LogWarning($"QUAVETO: chieftain projectile '{prefabName}' not found.");
                return null;
            }
            var rotation = Quaternion.LookRotation(velocity.sqrMagnitude > 0.01f ? velocity : Vector3.forward);
            var instance = UnityEngine.Object.Instantiate(prefab, from, rotation);
            var projectile = instance.GetComponent<Projectile>();
            if (projectile == null) { ZNetScene.instance.Destroy(instance); return null; }
            if (gravity >= 0f) projectile.m_gravity = gravity;
            projectile.m_ttl = ttl;
            var hit = new HitData { m_damage = damage, m_hitType = HitData.HitType.EnemyHit, m_dodgeable = true, m_blockable = true, m_pushForce = 30f };
            projectile.Setup(_c, velocity, -1f, hit, null, null);
            return projectile;
        }

        // Gravity taken from a real prefab, so a lobbed rock falls where it is
        // aimed whatever ballistics it keeps for itself.
        private static float GravityOf(string prefabName)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
            return projectile != null ? projectile.m_gravity : 0f;
        }

        // The chieftain's own persistent ID, for tying summons to him.
        private string Id => _view != null && _view.IsValid() ? _view.GetZDO().m_uid.ToString() : string.Empty;

        // His own summons still alive, optionally of one prefab.
        private int Alive(string prefabName)
        {
            int count = 0;
            string id = Id;
            foreach (var creature in Character.GetAllCharacters())
            {
                var view = creature != null && !creature.IsDead() ? creature.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid() || view.GetZDO().GetString("quaveto_chiefOf", string.Empty) != id) continue;
                if (prefabName == null || Plugin.GetPrefabName(creature.gameObject) == prefabName) count++;
            }
            return count;
        }

        // A creature of his own: tagged with his ID, without an affix, alerted
        // on his target and, given a lifetime, timed to vanish.
        private Character Summon(string prefabName, Vector3 at, float lifetime)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { Shared.Log.LogWarning($"QUAVETO: chieftain summon '{prefabName}' not found."); return null; }
            var instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var character = instance.GetComponent<Character>();
            var view = instance.GetComponent<ZNetView>();
            if (character == null || view == null || !view.IsValid()) return null;
            view.GetZDO().Set("quaveto_affix", -1);
            view.GetZDO().Set("quaveto_chiefOf", Id);
            if (lifetime > 0f)
            {
                var timed = instance.GetComponent<CharacterTimedDestruction>() ?? instance.AddComponent<CharacterTimedDestruction>();
                timed.CancelInvoke(); // the prefab's own copy must not fire first
                timed.Trigger(lifetime);
            }
            if (character.GetBaseAI() is MonsterAI ai)
            {
                ai.Alert();
                if (_target != null) SetTarget(ai, _target);
            }
            return character;
        }

        // ------------------------------------------ dispatch and timings

        private void Cast(ChiefAbility ability, float seconds, float percent)
        {
            float damage = Hit * Mathf.Max(0f, percent) / 100f;
            // Earth Hail throws several volleys, each behind its own windup;
            // every other move winds up once and then goes off.
            if (ability == ChiefAbility.RockHail)
            {
                // Earth Hail's first windup has no bar, and the remaining-throws count starts at
                // HailThrows - 1.
                Prepare(() => Windup(0f, ability, () => HailThrow(damage, HailThrows - 1)));
                return;
            }
            Prepare(() => Windup(seconds, ability, () => GoOff(ability, damage)));
        }

        /// <summary>
        /// Defaults to 3 and is clamped to 1–10.
        /// </summary>
        private int HailThrows => Mathf.Clamp(_kind?.HailThrows?.Value ?? 3, 1, 10);

        /// <summary>
        /// Only the scheduling estimate used in Update. Example for hail: 3 throws and a 1 s pause
        /// give 3 × 1.5 + 2 × 1 = 6.5 s. Other moves use their set cast time, or 1.5 s.
        /// </summary>
        private float CastTime(ChiefAbility ability, float setting)
        {
            if (ability == ChiefAbility.RockHail)
                return HailThrows * ThrowSeconds + (HailThrows - 1) * Mathf.Max(0f, _kind?.HailPause?.Value ?? 1f);
            return setting > 0f ? setting : 1.5f;
        }

        /// <summary>
        /// Throws one volley of 1–10 rocks (default 2). Then, while throws remain, it pauses and
        /// winds up again without a second announcement, counting down to 0.
        /// </summary>
        private void HailThrow(float damage, int remaining)
        {
            RockHail(damage, Mathf.Clamp(_kind?.HailRocks?.Value ?? 2, 1, 10));
            if (remaining <= 0) return;
            float pause = Mathf.Max(0.05f, _kind?.HailPause?.Value ?? 1f);
            Pause(pause, () => Windup(0f, ChiefAbility.RockHail, () => HailThrow(damage, remaining - 1), false));
        }

        // What each move does once its windup ends.
        private void GoOff(ChiefAbility ability, float damage)
        {
            switch (ability)
            {
                case ChiefAbility.LogThrow: Throw(Chieftains.LogPrefab, Mathf.Clamp(_kind?.LogSpeed?.Value ?? 18f, 5f, 100f), new HitData.DamageTypes { m_blunt = damage }); break;
                case ChiefAbility.IceSpear: Throw("GoblinSpearDeepNorth_projectile", 40f, new HitData.DamageTypes { m_pierce = damage }); break;
                case ChiefAbility.RootGrip: RootGrip(); break;
                case ChiefAbility.RottenSpew: RottenSpew(damage); break;
                case ChiefAbility.Rockfall: Rockfall(damage); break;
                case ChiefAbility.IcePath: IcePath(damage); break;
                case ChiefAbility.WarCry: WarCry(); break;
                case ChiefAbility.Ram: Ram(damage); break;
                case ChiefAbility.Swarm: Swarm(); break;
                case ChiefAbility.Crush: Crush(damage); break;
                case ChiefAbility.Dive: Dive(damage); break;
                case ChiefAbility.FeatherBlades: Feathers(damage); break;
                case ChiefAbility.Blizzard: Blizzard(damage); break;
            }
        }

        // ------------------------------------------------------- moves

        private void Throw(string prefab, float speed, HitData.DamageTypes damage)
        {
            var target = _target;
            if (target == null || target.IsDead()) return;
            var from = Shared.CastOrigin(_c, _c.GetCenterPoint() + Vector3.up * 1.2f + transform.forward * 1.5f);
            var point = Lead(from, target, speed);
            Fire(prefab, from, (point - from).normalized * speed, damage, 0f, 6f);
        }

        /// <summary>
        /// Rocks are a beat apart, each aimed at where the target will be after a random 1.3–2.2 s
        /// fall. Adding 0.5·g·t upward cancels the drop; example: 2 s and g 9.81 add 9.81 m/s. The
        /// target and he himself are checked again for each rock.
        /// </summary>
        private void RockHail(float damage, int count)
        {
            float gravity = GravityOf("troll_throw_projectile");
            if (gravity < 1f) gravity = 9.81f;
            for (int i = 0; i < count; i++)
                AffixEffects.After(i * 0.12f, () =>
                {
                    var target = _target;
                    if (!_c || _c.IsDead() || target == null || target.IsDead()) return;
                    float fall = UnityEngine.Random.Range(1.3f, 2.2f);
                    var from = Shared.CastOrigin(_c, _c.GetCenterPoint() + Vector3.up * 2f);
                    var jitter = UnityEngine.Random.insideUnitCircle * 2.5f;
                    var point = target.transform.position + target.GetVelocity() * fall + new Vector3(jitter.x, 0.5f, jitter.y);
                    var velocity = (point - from) / fall + Vector3.up * (0.5f * gravity * fall);
                    Fire("troll_throw_projectile", from, velocity, new HitData.DamageTypes { m_blunt = damage }, gravity, 6f);
                });
        }

        /// <summary>
        /// Three roots within 1.4 m of the target's position, each removed after 8 s.
        /// </summary>
        private void RootGrip()
        {
            var target = _target;
            if (target == null || target.IsDead()) return;
            var at = target.transform.position;
            AbilityFx.Play(at, Quaternion.identity, new[] { "fx_gdking_rootspawn" });
            for (int i = 0; i < 3; i++)
            {
                var jitter = UnityEngine.Random.insideUnitCircle * 1.4f;
                Summon("TentaRoot", Ground(at + new Vector3(jitter.x, 0f, jitter.y)), 8f);
            }
        }

        // Bonemass's spew cloud (the oozebomb's when that is missing) at the
        // target after a marker: poison only, sized to the set radius, lasting
        // the set seconds, and never hitting its owner or his friends.
        private void RottenSpew(float poison)
        {
            var target = _target;
            if (target == null || target.IsDead()) return;
            var at = Ground(target.transform.position);
            float radius = Mathf.Clamp(_kind?.SpewRadius?.Value ?? 4f, 1f, 10f);
            float seconds = Mathf.Clamp(_kind?.SpewSeconds?.Value ?? 8f, 1f, 30f);
            BossSpells.ShowMarker(at, radius, 1.6f);
            AffixEffects.After(1.5f, () =>
            {
                var prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(SpewPrefab) ?? ZNetScene.instance.GetPrefab("oozebomb_explosion")
                    : null;
                if (prefab == null || poison <= 0f) return;
                var instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                var aoe = instance.GetComponentInChildren<Aoe>();
                // When the prefab has no usable Aoe radius, the set radius is used, which gives
                // scale 1.
                float baseRadius = aoe != null && aoe.m_radius > 0.1f ? aoe.m_radius : radius;
                // Programmatic networked instance scale only reaches clients if
                // it is part of the ZDO with initial sync; assigning transform
                // locally changes this machine and then reverts elsewhere.
                var scaledView = instance.GetComponent<ZNetView>();
                // Scaled by the set radius over the prefab's own; example: base 4 m and set 6 m
                // give 1.5, clamped to 0.1–3.
                var scale = prefab.transform.localScale * Mathf.Clamp(radius / baseRadius, 0.1f, 3f);
                if (scaledView != null && scaledView.IsValid()) scaledView.SetLocalScale(scale);
                else instance.transform.localScale = scale;
                foreach (var particles in instance.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particles.main;
                    // Hierarchy scaling makes the particles follow the object's new scale.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                foreach (var blast in instance.GetComponentsInChildren<Aoe>())
                {
                    blast.m_radius = radius;
                    blast.m_ttl = seconds;
                    blast.m_statusEffect = string.Empty;
                    blast.m_hitProps = false;
                    blast.m_hitOwner = false;
                    blast.m_hitSame = false;
                    blast.m_hitFriendly = false;
                    blast.m_hitEnemy = true;
                    blast.m_useAttackSettings = true;
                    var hit = new HitData();
                    hit.m_damage.m_poison = poison;
                    // No owner is passed once he is dead, which the cloud accepts through the
                    // null.
                    blast.Setup(_c != null && !_c.IsDead() ? _c : null, Vector3.zero, -1f, hit, null, null);
                }
            });
        }

        /// <summary>
        /// Four to six rocks. The centre leads the target by 1.3 s, and rock i falls after 1.3 +
        /// 0.15·i s. Each spawns 16 m up at 20 m/s down, so it takes 0.8 s to fall; it is fired at
        /// fall - 0.8 s so that it lands when its marker ends.
        /// </summary>
        private void Rockfall(float damage)
        {
            var target = _target;
            if (target == null || target.IsDead()) return;
            int count = UnityEngine.Random.Range(4, 7);
            var centre = target.transform.position + target.GetVelocity() * 1.3f;
            for (int i = 0; i < count; i++)
            {
                // One directly above the target, the rest scattered around it.
                var offset = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * 4.5f;
                var spot = Ground(centre + new Vector3(offset.x, 0f, offset.y));
                float fall = 1.3f + i * 0.15f;
                BossSpells.ShowMarker(spot, 1.6f, fall + 0.2f);
                AffixEffects.After(fall - 0.8f, () =>
                {
                    if (_c == null) return;
                    var from = spot + Vector3.up * 16f;
                    Fire("troll_throw_projectile", from, Vector3.down * 20f, new HitData.DamageTypes { m_blunt = damage }, 0f, 3f);
                });
            }
        }

        // Glacier Path: a line of ice bursts two metres apart from him to past
        // the target. Unless crystals are turned off they rise along the line
        // and the bursts push harder.
        private void IcePath(float damage)
        {
            var target = _target;
            if (target == null || target.IsDead()) return;
            var from = transform.position;
            var course = target.transform.position - from;
            course.y = 0f;
            float reach = course.magnitude + 4f;
            var direction = course.sqrMagnitude > 0.01f ? course.normalized : transform.forward;
            // Claimed per victim so a victim standing in two spots of the path
            // is still hit once.
            var hitOnce = new HashSet<Character>();
            int steps = Mathf.Clamp(Mathf.CeilToInt(reach / 2f), 2, 30);
            // Crystals are on unless the setting exists and is false; size is a percentage
            // (10–200) turned into a factor.
            bool solid = _kind?.PathCrystals == null || _kind.PathCrystals.Value;
            float push = solid ? 40f : 10f;

            if (solid)
            {
                var crystals = new List<Vector3>();
                for (int i = 1; i <= steps; i++) crystals.Add(Ground(from + direction * (i * 2f)));
                WorldFx.Crystals(crystals,
                    Mathf.Clamp(_kind?.PathCrystalSize?.Value ?? 50f, 10f, 200f) / 100f,
                    Mathf.Clamp(_kind?.PathCrystalSeconds?.Value ?? 3f, 0.5f, 30f), 0.07f);
            }

            for (int i = 1; i <= steps; i++)
            {
                var point = Ground(from + direction * (i * 2f));
                AffixEffects.After(i * 0.07f, () =>
                {
                    if (_c == null) return;
                    AbilityFx.Play(point, Quaternion.identity, new[] { "fx_iceshard_hit", "vfx_stonegolem_attack_hit" });
                    Around.Clear();
                    Character.GetCharactersInRange(point, 1.8f, Around);
                    foreach (var victim in Around.ToArray())
                        if (Foe(victim) && hitOnce.Add(victim))
                            Strike(victim, new HitData.DamageTypes { m_pierce = damage }, point, push, true);
                });
            }
        }

        // War cry: ten seconds of rage and up to three goblins, six of his
        // own alive at most.
        private void WarCry()
        {
            AbilityFx.Play(transform.position, Quaternion.identity, new[] { "sfx_goblinbrute_shout", "fx_goblinbrute_groundslam" });
            _view.GetZDO().Set("quaveto_chiefRage", Chieftains.NowMs + 10000L);
            int count = Mathf.Min(3, 6 - Alive("Goblin"));
            for (int i = 0; i < count; i++)
            {
                var offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(2f, 4f);
                Summon("Goblin", Ground(transform.position + new Vector3(offset.x, 0f, offset.y)) + Vector3.up * 0.3f, 0f);
            }
        }

        // Charge: a straight run at three times his speed for 1.4 seconds
        // towards where the target will be; each foe on the line is hit once.
        private void Ram(float damage)
        {
            var target = _target;
            if (target == null || target.IsDead()) return;
            var aim = Lead(transform.position, target, _c.m_runSpeed * 3f) - transform.position;
            aim.y = 0f;
            _ramDir = aim.sqrMagnitude > 0.01f ? aim.normalized : transform.forward;
            _ramUntil = Time.time + 1.4f;
            _ramHit.Clear();
            _ramDamage = damage;
            if (_baseRun < 0f) _baseRun = _c.m_runSpeed;
            _c.m_runSpeed = _baseRun * 3f;
            _ramSpeed = Mathf.Max(12f, _baseRun * 3f);
            Rammers[_c] = this;
            // No slowed cast animation while charging.
            _view.GetZDO().Set(CastEndHash, 0L);
            AbilityFx.Play(transform.position, Quaternion.identity, new[] { "sfx_goblinbrute_taunt" });
            Hold();
        }

        /// <summary>
        /// Sets the horizontal velocity directly and keeps only downward vertical motion, so the
        /// charge cannot lift him. It takes itself out of Rammers once the charge ends, he dies, or
        /// he is no longer owned.
        /// </summary>
        private void PushRam()
        {
            if (!Ramming || !Owner || _body == null || _c.IsDead()) { Rammers.Remove(_c); return; }
            var velocity = _ramDir * _ramSpeed;
            velocity.y = Mathf.Min(0f, _body.linearVelocity.y);
            _body.linearVelocity = velocity;
            _c.SetLookDir(_ramDir, 0f);
        }

        /// <summary>
        /// Runs every frame after a ram. Once it ends, the run speed is restored and the hold is
        /// dropped unless another move is running. During it, foes within 2.4 m of a point one
        /// metre ahead of his centre are hit once, with push 150.
        /// </summary>
        private void UpdateRam()
        {
            if (_baseRun < 0f) return;
            if (!Ramming)
            {
                RestoreRun();
                if (!Busy) Release();
                return;
            }
            Around.Clear();
            Character.GetCharactersInRange(_c.GetCenterPoint() + _ramDir, 2.4f, Around);
            foreach (var other in Around.ToArray())
                if (Foe(other) && _ramHit.Add(other))
                    Strike(other, new HitData.DamageTypes { m_blunt = _ramDamage }, transform.position, 150f, true);
        }

        /// <summary>
        /// Safe to call repeatedly; it acts only while a base speed is saved.
        /// </summary>
        private void RestoreRun()
        {
            if (_baseRun >= 0f && _c != null) _c.m_runSpeed = _baseRun;
            _baseRun = -1f;
        }

        // Brood burst: up to four brood, ten of his own alive at most.
        private void Swarm()
        {
            int count = Mathf.Min(4, 10 - Alive("SeekerBrood"));
            AbilityFx.Play(transform.position, Quaternion.identity, new[] { "fx_seeker_spawn" });
            for (int i = 0; i < count; i++)
            {
                var offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(1.5f, 3f);
                Summon("SeekerBrood", Ground(transform.position + new Vector3(offset.x, 0f, offset.y)) + Vector3.up * 0.3f, 0f);
            }
        }

        // Crush: a marker at the target, a short pause, then a leap onto the
        // spot that lands with a sledge slam.
        private void Crush(float damage)
        {
            var target = _target;
            if (target == null || target.IsDead()) return;
            var spot = Ground(target.transform.position);
            BossSpells.ShowMarker(spot, 4f, 1.4f);
            Pause(0.5f, () =>
            {
                _leapFrom = transform.position;
                _leapTo = spot;
                _leapStart = Time.time;
                _leapSeconds = 0.8f;
                _landed = () =>
                {
                    SledgeSlam(spot);
                    Area(spot, 4f, new HitData.DamageTypes { m_blunt = damage }, 80f, true);
                };
                Hold();
            });
        }

        // The vanilla sledges' secondary-attack effects, with a fallback.
        private static void SledgeSlam(Vector3 spot)
        {
            foreach (string sledge in new[] { "SledgeDemolisher", "SledgeIron" })
            {
                var attack = ObjectDB.instance?.GetItemPrefab(sledge)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack;
                if (attack?.m_hitTerrainEffect?.m_effectPrefabs?.Length > 0)
                {
                    AbilityFx.PlayList(attack.m_hitTerrainEffect, spot, Quaternion.identity);
                    AbilityFx.PlayList(attack.m_hitEffect, spot, Quaternion.identity);
                    return;
                }
            }
            AbilityFx.Play(spot, Quaternion.identity, new[] { "vfx_sledge_hit", "fx_sledge_demolisher_hit" });
        }

        // The leap follows a sine arc four metres high to the spot.
        private void UpdateLeap()
        {
            if (!Leaping) return;
            float progress = Mathf.Clamp01((Time.time - _leapStart) / _leapSeconds);
            var point = Vector3.Lerp(_leapFrom, _leapTo, progress) + Vector3.up * (Mathf.Sin(progress * Mathf.PI) * 4f);
            transform.position = point;
            if (_body != null) { _body.position = point; _body.linearVelocity = Vector3.zero; }
            if (progress < 1f) return;
            _leapSeconds = 0f;
            var landed = _landed;
            _landed = null;
            if (!Busy) Release();
            Safe(landed);
        }

        // Dive: a marker at the target, then a fire burst on the spot.
        private void Dive(float damage)
        {
            var target = _target;
            if (target == null || target.IsDead()) return;
            var spot = Ground(target.transform.position);
            BossSpells.ShowMarker(spot, 4f, 1.6f);
            Pause(0.5f, null);
            AffixEffects.After(1.5f, () =>
            {
                if (_c == null) return;
                AbilityFx.Play(spot, Quaternion.identity, new[] { "fx_FallenValkyrie_projectile_explosion" });
                Area(spot, 4f, new HitData.DamageTypes { m_fire = damage }, 40f, true);
            });
        }

        // Feather blades: five to seven shots a beat apart at the target, using
        // the fire arrow's projectile and look, or the valkyrie's feather when
        // that arrow is missing.
        private void Feathers(float damage)
        {
            var arrow = ObjectDB.instance?.GetItemPrefab("ArrowFire")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
            string look = arrow != null ? arrow.name : "fallenvalkyrie_feather_projectile";
            int count = UnityEngine.Random.Range(5, 8);
            for (int i = 0; i < count; i++)
                AffixEffects.After(i * 0.12f, () =>
                {
                    var target = _target;
                    if (!_c || _c.IsDead() || target == null || target.IsDead()) return;
                    var from = Shared.CastOrigin(_c, _c.GetCenterPoint() + Vector3.up * 0.8f + transform.forward);
                    var point = Lead(from, target, 28f) + UnityEngine.Random.insideUnitSphere * 0.8f;
                    var projectile = Fire(look, from, (point - from).normalized * 28f, new HitData.DamageTypes { m_pierce = damage }, 0f, 4f);
                    if (projectile != null) ProjectileLooks.Set(projectile, arrow != null ? arrow : ZNetScene.instance.GetPrefab(look), 1.3f);
                });
        }

        // Blizzard: a burst around him, then a frost cloud that follows him
        // for six seconds.
        private void Blizzard(float damage)
        {
            var at = transform.position;
            AbilityFx.Play(at, Quaternion.identity, new[] { "fx_fenring_icenova", "fx_frostcloud" });
            Area(at, 7f, new HitData.DamageTypes { m_slash = damage }, 30f, true);
            _auraUntil = Time.time + 6f;
            _nextAura = Time.time + 0.5f;
        }

        /// <summary>
        /// Clouds at 0.5, 2.5 and 4.5 s after the cast; the next would fall at 6.5 s, past the 6 s
        /// end.
        /// </summary>
        private void UpdateAura()
        {
            if (Time.time >= _auraUntil || Time.time < _nextAura) return;
            _nextAura = Time.time + 2f;
            AbilityFx.Play(transform.position, Quaternion.identity, new[] { "fx_frostcloud" });
        }

        // ------------------------------------------------------- patches

        // The spew cloud's scale is synced to every machine.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ScalePatch
        {
            /// <summary>
            /// Runs once the scene's prefab list exists; a missing prefab is skipped.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                var view = __instance.GetPrefab(SpewPrefab)?.GetComponent<ZNetView>();
                if (view != null) view.m_syncInitialScale = true;
            }
        }

        // The attack animation's hit event lets a windup go off mid-swing.
        [HarmonyPatch(typeof(CharacterAnimEvent), "OnAttackTrigger")]
        private static class ThrowPatch
        {
            /// <summary>
            /// Cheap checks come first, so non-chieftains cost one dictionary lookup.
            /// </summary>
            private static void Postfix(Character ___m_character)
            {
                if (Chieftains.Live.Count == 0 || ___m_character == null
                    || !Chieftains.Live.ContainsKey(___m_character)) return;
                ___m_character.GetComponent<ChieftainBrain>()?.OnThrow();
            }
        }

        // Keeps a slowed cast animation slowed against the game's own resets.
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class CastSpeedPatch
        {
            /// <summary>
            /// Writes the stored speed back after the game's own per-step animation update.
            /// </summary>
            private static void Postfix(CharacterAnimEvent __instance)
            {
                if (CastSpeeds.Count == 0 || EventAnimatorRef == null) return;
                var animator = EventAnimatorRef(__instance);
                if (animator != null && CastSpeeds.TryGetValue(animator, out float speed)) animator.speed = speed;
            }
        }

        /// <summary>
        /// Does the same after parameter sync, which reaches the animator through ZSyncAnimation.
        /// </summary>
        [HarmonyPatch(typeof(ZSyncAnimation), "SyncParameters")]
        private static class CastSyncPatch
        {
            private static void Postfix(ZSyncAnimation __instance)
            {
                if (CastSpeeds.Count == 0 || SyncAnimatorRef == null) return;
                var animator = SyncAnimatorRef(__instance);
                if (animator != null && CastSpeeds.TryGetValue(animator, out float speed)) animator.speed = speed;
            }
        }

        // A chieftain's random walk picks its points from his own wander area.
        [HarmonyPatch(typeof(BaseAI), "RandomMovement")]
        private static class WanderPatch
        {
            /// <summary>
            /// Acts only when the walk timer has run out and WanderPoint finds a point. It then
            /// sets the target point, marks it unreached, and rolls the timer between the interval
            /// and 1.5 times it; example: 5 s gives 5–7.5 s. Otherwise the original runs.
            /// </summary>
            private static bool Prefix(BaseAI __instance)
            {
                if (Wanderers.Count == 0 || MoveTimerRef == null || MoveTargetRef == null || MoveReachedRef == null
                    || !Wanderers.TryGetValue(__instance, out var brain) || brain == null || MoveTimerRef(__instance) > 0f)
                    return true;
                if (!brain.WanderPoint(out var point)) return true;
                MoveTargetRef(__instance) = point;
                MoveReachedRef(__instance) = false;
                float interval = Mathf.Max(1f, __instance.m_randomMoveInterval);
                MoveTimerRef(__instance) = UnityEngine.Random.Range(interval, interval * 1.5f);
                return false;
            }
        }

        // A held chieftain is driven by his brain; one returning home runs back.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class HoldPatch
        {
            /// <summary>
            /// __0 is UpdateAI's first argument, the frame time. Returning false with a true result
            /// skips the game's AI for this tick. A held brain wins; otherwise an owned brain that
            /// is returning walks home.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, float __0, ref bool __result)
            {
                if (Holding.Count > 0 && Holding.TryGetValue(__instance, out var brain) && brain != null)
                {
                    brain.Drive(__instance);
                    __result = true;
                    return false;
                }
                if (Wanderers.Count == 0 || !Wanderers.TryGetValue(__instance, out brain) || brain == null
                    || !brain.Returning || !brain.Owner)
                    return true;
                brain.GoHome(__instance, __0);
                __result = true;
                return false;
            }
        }

        // A charging chieftain is pushed along his line every physics step.
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static class RamPatch
        {
            /// <summary>
            /// Runs after the game's physics step so that the charge velocity is the one that
            /// stays.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (Rammers.Count > 0 && Rammers.TryGetValue(__instance, out var brain) && brain != null)
                    brain.PushRam();
            }
        }
    }
}

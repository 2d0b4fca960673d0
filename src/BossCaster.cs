/*
 * Runs a boss's ability loop on the local owner: every few seconds Update asks BossAbilities.Tick
 * to pick from the boss's ability list. A chosen spell goes to BeginCharge, which starts a timed
 * wind-up, and UpdateCharge then releases it, or cancels it on stagger. Engage and TrackHealth
 * keep the fight stamp and a health threshold ledger. Ready times, the cast gap and the charge
 * state are millisecond stamps from Now() stored in the ZDO, while the wind-up clock itself is
 * local Time.time. The static Charging map lets other code find a charging boss by its MonsterAI.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QUAVETO
{
    // One per boss: rolls, charges and releases its abilities.
    //
    // Cooldowns, the cast gap and the fight stamp live in the ZDO, so they carry over
    // when ownership of the boss hops between nearby players.
    internal sealed class BossCaster : MonoBehaviour
    {
        /// <summary>
        /// Key prefix only; ReadyAt and Used append the ability's integer value, so an ability
        /// whose value is 3 uses "quaveto_bcd3".
        /// </summary>
        internal const string ZdoReady = "quaveto_bcd";
        internal const string ZdoGap = "quaveto_bgap";
        /// <summary>
        /// Holds the next health threshold that TrackHealth watches; 0 means no threshold is being
        /// tracked.
        /// </summary>
        internal const string ZdoGravity = "quaveto_bgrav";
        /// <summary>
        /// Holds the ability being charged as an int, and 0 once EndCharge runs.
        /// </summary>
        internal const string ZdoCharge = "quaveto_bcast";
        /// <summary>
        /// Network-clock millisecond stamp of when the charge ends; the local _chargeEnd is what
        /// UpdateCharge actually waits on.
        /// </summary>
        internal const string ZdoChargeEnd = "quaveto_bcastEnd";
        internal const string ZdoFight = "quaveto_bfight";

        internal Character Character;
        internal ZNetView View;
        internal string Key;
        internal bool IsAspect;
        /// <summary>
        /// Set by TrackHealth when health falls to the recorded threshold, and cleared by Engage
        /// when a fresh fight starts.
        /// </summary>
        internal bool GravityDue;
        MonsterAI _ai;
        float _nextRoll;
        bool _charging;
        BossAbility _chargeAbility;
        bool _chargeDouble;
        Character _chargeTarget;
        /// <summary>
        /// Local Time.time deadline for releasing the charged ability.
        /// </summary>
        float _chargeEnd;
        /// <summary>
        /// Time.time of the next glow effect; 0 marks that none has been spawned yet for this
        /// charge.
        /// </summary>
        float _nextGlow;
        /// <summary>
        /// Charge effects spawned by this boss, removed by DestroyFx when the charge ends or the
        /// boss is destroyed.
        /// </summary>
        readonly List<GameObject> _fx = new List<GameObject>();

        internal bool Owner => View != null && View.IsValid() && View.IsOwner();

        ZDO Zdo => View != null && View.IsValid() ? View.GetZDO() : null;

        /// <summary>
        /// Milliseconds, taken from ZNet's time when a ZNet instance exists and from local
        /// Time.time otherwise.
        /// </summary>
        internal static long Now() => ZNet.instance ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : (long)(Time.time * 1000f);

        void Awake()
        {
            Character = GetComponent<Character>();
            View = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            // The first roll waits two seconds after spawn.
            _nextRoll = Time.time + 2f;
        }

        void OnDestroy()
        {
            // Removes the stale entry from the static map if the boss is destroyed mid-charge.
            if (_ai != null) Charging.Remove(_ai);
            DestroyFx();
        }

        void Update()
        {
            // While charging, the roll throttle is skipped and the charge is advanced every frame.
            if (_charging) { UpdateCharge(); return; }
            if (Time.time < _nextRoll) return;
            // The next roll is scheduled before the owner and alive checks, so a boss that fails
            // them still waits a full interval before checking again.
            _nextRoll = Time.time + BossAbilities.CheckSeconds;
            if (!BossAbilities.Enabled || !Owner || Character == null || Character.IsDead()) return;
            List<BossAbilities.Entry> list = List();
            if (list.Count > 0) BossAbilities.Tick(this, list);
        }

        // The boss's own list; an aspect leaves out the Aspect ability itself.
        internal List<BossAbilities.Entry> List()
        {
            List<BossAbilities.Entry> list = BossAbilities.Parse(BossTuning.AbilitiesOf(Key));
            return IsAspect ? list.FindAll(e => e.Ability != BossAbility.Aspect) : list;
        }

        // Each ability lives in its own ZDO slot, not in one bitmask.
        internal long ReadyAt(BossAbility ability) => Zdo?.GetLong(ZdoReady + ((int)ability), 0L) ?? 0L;

        internal bool Ready(BossAbility ability) => Now() >= ReadyAt(ability);

        internal void Used(BossAbility ability, float seconds)
            => Zdo?.Set(ZdoReady + ((int)ability), Now() + (long)(Mathf.Max(0f, seconds) * 1000f));

        internal bool GapOver => Now() >= (Zdo?.GetLong(ZdoGap, 0L) ?? 0L);

        void Gap(float seconds) => Zdo?.Set(ZdoGap, Now() + (long)(Mathf.Max(0f, seconds) * 1000f));

        // Marks the encounter open. After more than thirty seconds without a fight, the spells
        // start on their cooldowns and the gravity ledger is cleared; the fight stamp itself is
        // only rewritten once it is more than five seconds old.
        internal void Engage(List<BossAbilities.Entry> list)
        {
            ZDO zdo = Zdo;
            if (zdo == null) return;
            long now = Now(), since = zdo.GetLong(ZdoFight, 0L);
            // A gap of over 30 seconds since the last stamp counts as a new fight. Each spell and
            // DoubleCast goes on cooldown for its entry Value, and the cast gap is capped at 10
            // seconds for the opener.
            if (now - since > 30000)
            {
                foreach (BossAbilities.Entry e in list) if (BossAbilities.IsSpell(e.Ability) || e.Ability == BossAbility.DoubleCast) Used(e.Ability, e.Value);
                Gap(Mathf.Min(BossAbilities.CastGap, 10f));
                zdo.Set(ZdoGravity, 0f);
                GravityDue = false;
            }
            // Refreshing the stamp at most every five seconds keeps it current without a ZDO write
            // on every call.
            if (now - since > 5000) zdo.Set(ZdoFight, now);
        }

        // Step and lowest health reached, tracked together. Health alone would read a boss that heals
        // back up as one that had walked downhill.
        internal void TrackHealth(float health, float step)
        {
            ZDO zdo = Zdo;
            if (zdo == null) return;
            float recorded = zdo.GetFloat(ZdoGravity, 0f);
            // A step of zero or less switches tracking off and clears any recorded threshold.
            if (step <= 0f) { if (recorded != 0f) zdo.Set(ZdoGravity, 0f); return; }
            // Starts tracking, or restarts it after healing more than a step above the threshold.
            // With a step of 100, a threshold of 800 and health healed to 950, 950 > 900.01, so
            // the threshold resets to 850.
            if (recorded <= 0f || health > recorded + step + 0.01f) { zdo.Set(ZdoGravity, Mathf.Max(0.01f, health - step)); return; }
            // Each crossed threshold moves down by whole steps until it is below health. With a
            // threshold of 900, a step of 100 and health 850, it lands on 800. The 0.01 floor
            // keeps the stored value above the 0 that means untracked.
            if (health <= recorded) { GravityDue = true; while (recorded >= health && recorded > 0.01f) recorded -= step; zdo.Set(ZdoGravity, Mathf.Max(0.01f, recorded)); }
        }

        internal bool TakeDouble(List<BossAbilities.Entry> list)
        {
            float cooldown = BossAbilities.CooldownOf(list, BossAbility.DoubleCast);
            // A zero cooldown means the list has no DoubleCast entry, so doubling never happens.
            if (cooldown <= 0f || !Ready(BossAbility.DoubleCast)) return false;
            // The cooldown is spent as soon as a double is granted.
            Used(BossAbility.DoubleCast, cooldown);
            return true;
        }

        // Aspects charge longer, by their own percentage on top of the global charge time.
        internal void BeginCharge(BossAbility ability, Character target, bool doubled)
        {
            // A null or missing setting falls back to 3 seconds, clamped to 0–10. With 3 seconds
            // and a 150 percent aspect setting, an aspect charges 3 × 1.5 = 4.5 seconds.
            float seconds = Mathf.Clamp(BossAbilities.ChargeSeconds?.Value ?? 3f, 0f, 10f);
            if (IsAspect) seconds *= Mathf.Clamp(BossAbilities.AspectChargePercent?.Value ?? 150f, 100f, 300f) / 100f;
            // The gap covers the whole wind-up plus the normal cast gap, so GapOver stays false
            // while charging.
            Gap(seconds + BossAbilities.CastGap);
            // With no wind-up the ability is released at once and no charge state is set.
            if (seconds <= 0f) { BossAbilities.Release(this, ability, target, doubled, List()); return; }
            _charging = true;
            _chargeAbility = ability;
            _chargeDouble = doubled;
            _chargeTarget = target;
            _chargeEnd = Time.time + seconds;
            _nextGlow = 0f;
            Zdo?.Set(ZdoCharge, (int)ability);
            Zdo?.Set(ZdoChargeEnd, Now() + (long)(seconds * 1000f));
            // Registers the boss in the static map until EndCharge or OnDestroy removes it.
            if (_ai != null) Charging[_ai] = this;
            string trigger = Shared.CastTrigger(Character);
            if (!string.IsNullOrEmpty(trigger)) Character.GetZAnim()?.SetTrigger(trigger);
            BossSpells.AnnounceCharge(Character, ability, seconds);
        }

        void UpdateCharge()
        {
            // Losing ownership, dying or disabling abilities drops the charge without releasing
            // it.
            if (!Owner || Character == null || Character.IsDead() || !BossAbilities.Enabled)
            {
                EndCharge();
                return;
            }
            // Hit out of the wind-up, the spell never comes, and its cooldown is spent.
            if (Character.IsStaggering() && (BossAbilities.ChargeStaggerCancels?.Value ?? true))
            {
                if (BossAbilities.IsSpell(_chargeAbility)) Used(_chargeAbility, BossAbilities.CooldownOf(List(), _chargeAbility));
                EndCharge();
                Gap(BossAbilities.CastGap);
                return;
            }
            if (Time.time >= _nextGlow)
            {
                // The first glow call is flagged, and later ones follow once per second.
                bool first = _nextGlow <= 0f;
                _nextGlow = Time.time + 1f;
                _fx.AddRange(BossSpells.ChargeGlow(Character, _chargeAbility, first));
            }
            if (Time.time < _chargeEnd) return;
            // Locals are captured before EndCharge clears the charge fields.
            BossAbility ability = _chargeAbility;
            bool doubled = _chargeDouble;
            // The current target is preferred, with the target chosen at charge start as a
            // fallback.
            Character target = Target() ?? _chargeTarget;
            EndCharge();
            if (target != null && !target.IsDead()) BossAbilities.Release(this, ability, target, doubled, List());
        }

        void EndCharge()
        {
            _charging = false;
            _chargeTarget = null;
            // Only the owner writes the cleared charge slot.
            if (Zdo != null && Owner) Zdo.Set(ZdoCharge, 0);
            if (_ai != null) Charging.Remove(_ai);
            DestroyFx();
        }

        void DestroyFx()
        {
            // Networked effects are removed through ZNetScene, and only by their owner.
            foreach (GameObject go in _fx)
            {
                if (go == null) continue;
                ZNetView view = go.GetComponent<ZNetView>();
                // Effects without a ZNetView are plain local objects. Networked effects this
                // client doesn't own are skipped, but the list is cleared regardless.
                if (view == null) UnityEngine.Object.Destroy(go);
                else if (view.IsValid() && view.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
            }
            _fx.Clear();
        }

        internal void Face()
        {
            Character target = _chargeTarget;
            if (target == null || Character == null) return;
            Vector3 dir = target.transform.position - Character.transform.position;
            dir.y = 0f;
            // The direction is flattened to the ground plane, and a target within about 0.1 m
            // horizontally leaves the facing unchanged.
            if (dir.sqrMagnitude > 0.01f) Character.SetLookDir(dir.normalized, 0f);
        }

        internal Character Target()
        {
            Character t = _ai != null ? _ai.GetTargetCreature() : null;
            if (t != null && !t.IsDead()) return t;
            // Without a living AI target, a player is searched for only once the AI is alerted.
            if (_ai == null || !_ai.IsAlerted()) return null;
            Players.Clear();
            Player.GetPlayersInRange(transform.position, 200f, Players);
            Player best = null; float bestD = float.MaxValue;
            foreach (Player p in Players)
            {
                float d = Vector3.Distance(p.transform.position, transform.position);
                // Picks the nearest living player within 200 m that BossSpells.Sees reports as
                // visible.
                if (!p.IsDead() && d < bestD && BossSpells.Sees(Character, p)) { best = p; bestD = d; }
            }
            return best;
        }

        // Bosses currently mid-charge, by their AI.
        internal static readonly Dictionary<MonsterAI, BossCaster> Charging = new Dictionary<MonsterAI, BossCaster>();

        // Reused buffer for the player search in Target.
        static readonly List<Player> Players = new List<Player>();
    }
}

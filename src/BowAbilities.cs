/*
 * Two bow abilities live here: Disengage throws the archer backward and leaves a snare where he
 * stood, and the Tranquilizer tags the next bow or crossbow projectile with a special hit type.
 * Disengage.Activate finds the ground under the archer and works out the trap's damage and hold
 * time. It then spawns a networked trap look from a prefab cloned once in RegisterTrap, creates a
 * Snare watcher object and starts a Leap component that keeps the horizontal speed while airborne.
 * Snare polls the spot, hits the first enemy with a hit that carries a per-rank SnareEffect hash
 * and the hold time in tenths, and writes a shut flag to the look's ZDO, which TrapLook reads to
 * swap visuals and to remove the look after its stored expiry. SleepArrow arms by adding a marker
 * status effect. Harmony patches tag projectiles fired during an armed burst and drop the marker
 * only once a projectile was actually tagged.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Disengage: the archer springs back and leaves a trap where he stood. The first enemy that
    // steps inside it while it waits is held in place and takes pierce damage as a share of his
    // bow's strength. Bosses and chieftains are not held, they take the damage only. The trap is a
    // clone of the game's trap; where that cannot be made, a ring shows where the snare is.
    internal sealed class Disengage : Ability
    {
        /// <summary>
        /// Name under which the stripped trap clone is registered; Activate instantiates the clone
        /// through _trap.
        /// </summary>
        private const string TrapPrefab = "QUAVETO_SnareTrap";
        private static Disengage _instance;
        private static GameObject _trap;
        /// <summary>
        /// Set before the attempt, so a failed clone is not retried; _trap stays null in that case
        /// and Snare draws a ring instead.
        /// </summary>
        private static bool _trapTried;
        private ConfigEntry<float> _distance, _trapSeconds, _trapRadius, _root, _damage, _rootPerRank;
        /// <summary>
        /// One hold effect per rank 0..10, filled once by Register and indexed by the clamped
        /// Upgrade in Activate.
        /// </summary>
        private readonly List<SnareEffect> _roots = new List<SnareEffect>();

        internal Disengage() : base("Disengage", "ability_disengage")
        {
            _instance = this;
        }
        protected override float DefaultCost { get { return 50f; } }
        protected override float DefaultCooldown { get { return 12f; } }
        protected override float DefaultDamagePerRank { get { return 10f; } }
        protected override int DefaultCharges { get { return 2; } }
        protected override string English { get { return "Disengage"; } }
        protected override string Russian { get { return "Отскок с капканом"; } }

        /// <summary>
        /// Uses a level factor of 1; this value is baked into each rank's effect and into the
        /// upgrade text, while Activate passes the player's real factor.
        /// </summary>
        private float RootSeconds(int level)
        {
            return RootSeconds(level, 1f);
        }

        /// <summary>
        /// Example: root 1, levelFactor 1.5, rootPerRank 0.5, level 2 gives 1 * 1.5 + 0.5 * 2 = 2.5
        /// s. A factor below 1 counts as 1, unbound entries fall back to 1 and 0.5, and the result
        /// is kept within 0.1..30 s.
        /// </summary>
        private float RootSeconds(int level, float levelFactor)
        {
            return Mathf.Clamp(Mathf.Max(0.1f, _root?.Value ?? 1f) * Mathf.Max(1f, levelFactor) + Mathf.Max(0f, _rootPerRank?.Value ?? 0.5f) * level, 0.1f, 30f);
        }

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _distance = ConfigCategories.BindConfig(config, section, "DisengageDistance", 8f,
                "EN: How far back the archer leaps, in meters. RU: На сколько метров назад отпрыгивает лучник.", true, order++,
                new AcceptableValueRange<float>(2f, 20f), null, null);
            _trapSeconds = ConfigCategories.BindConfig(config, section, "DisengageTrapSeconds", 20f,
                "EN: Seconds the trap waits for an enemy where the archer stood; then it is gone. RU: Сколько секунд капкан ждёт врага там, где стоял лучник; потом исчезает.", true, order++,
                new AcceptableValueRange<float>(2f, 120f), null, null);
            _trapRadius = ConfigCategories.BindConfig(config, section, "DisengageTrapRadius", 1.5f,
                "EN: Radius of the trap in meters: an enemy this close to it steps in. RU: Радиус капкана в метрах: враг ближе этого в него наступает.", true, order++,
                new AcceptableValueRange<float>(0.5f, 5f), null, null);
            _root = ConfigCategories.BindConfig(config, section, "DisengageRootSeconds", 1f,
                "EN: Seconds the trap holds the enemy in place (bosses and chieftains are not held, they take the damage only). Takes effect after a restart. RU: Сколько секунд капкан держит врага на месте (боссов и вожаков не держит, они получают только урон). Действует после перезапуска.", true, order++,
                new AcceptableValueRange<float>(0.1f, 10f), null, null);
            _damage = ConfigCategories.BindConfig(config, section, "DisengageTrapDamage", 0.5f,
                "EN: Pierce damage of the trap as a share of the bow's strength: the bow in hand as a prepared shot would hit (amulet level and tier), or the amulet tier's bow when none is held. RU: Колющий урон капкана в долях силы лука: лук в руке, как бил бы подготовленный выстрел (уровень и тир амулета), или лук тира амулета, если лука в руке нет.", true, order++,
                new AcceptableValueRange<float>(0f, 10f), null, null);
            _rootPerRank = BindPerRank(config, section, ref order, "RootPerRank", 0.5f,
                "the trap holds this many seconds longer. Takes effect after a restart.", "капкан держит на столько секунд дольше. Действует после перезапуска.", 5f);
        }

        protected override void UpgradeParts(List<string> parts, int level)
        {
            parts.Add(string.Format(Levels.L("hold {0} s", "удержание {0} с"), Levels.Num(RootSeconds(level))));
        }

        internal override string Numbers(Player player)
        {
            if (player == null) return null;
            // Uses the same clamps and fallbacks as Activate, so the shown numbers match what a
            // cast does.
            return string.Format(Levels.L("Leap {0} m back. The trap: {1} pierce, holds {2} s; it waits {3} s.", "Прыжок на {0} м назад. Капкан: {1} колющим, держит {2} с; ждёт {3} с."),
                Levels.Num(Mathf.Clamp(_distance?.Value ?? 8f, 2f, 20f)),
                TalentNumbers.N(TrapDamage(player)),
                Levels.Num(RootSeconds(Upgrade, Abilities.LevelFactor(player))),
                Levels.Num(Mathf.Clamp(_trapSeconds?.Value ?? 20f, 2f, 120f)));
        }

        internal override void Register()
        {
            // Called on every Register, but it only makes an attempt until _trapTried is set.
            RegisterTrap();
            // Stops a second Register from adding the rank effects again.
            if (_roots.Count > 0) return;
            // The game's Immobilized effect serves as the template; this is null while ObjectDB is
            // not ready or lacks that effect.
            SE_Stats immobilized = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect("Immobilized".GetStableHashCode()) as SE_Stats : null;
            // One hold effect for each rank, so the hold time comes with the effect.
            for (int level = 0; level <= 10; level++)
            {
                // The rank is part of the name, so each rank gets its own name hash, which
                // Activate passes to the Snare.
                SnareEffect root = AbilityHits.CloneEffectAs<SE_Stats, SnareEffect>(immobilized, "SE_QUAVETO_Snare" + level);
                root.name = "SE_QUAVETO_Snare" + level;
                root.m_name = Name;
                root.m_tooltip = "$quaveto_ab_disengage_tt";
                root.m_icon = Icon;
                // Default duration for this rank; SnareEffect.SetLevel replaces it when the hit
                // carries an item level above 0.
                root.m_ttl = RootSeconds(level);
                // Without a template the clone gets a speed modifier of -1000, so the effect still
                // carries a movement penalty.
                if (immobilized == null) root.m_speedModifier = -1000f;
                _roots.Add(root);
                // Registered through Jotunn so the effect can be found by its name hash when a hit
                // names it.
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(root, false));
            }
        }

        // The game's trap with its harm, effects, scripts and colliders removed, kept only as a look.
        private static void RegisterTrap()
        {
            // Returns without setting _trapTried while PrefabManager is not ready, so a later
            // Register can still try.
            if (_trapTried || PrefabManager.Instance == null) return;
            _trapTried = true;
            try
            {
                GameObject donor = null;
                // Donors are tried in order; the first prefab that exists and has a Trap component
                // is used.
                foreach (string donorName in TrapDonors)
                {
                    donor = PrefabManager.Instance.GetPrefab(donorName);
                    if (donor != null && donor.GetComponent<Trap>() != null) break;
                    donor = null;
                }
                if (donor == null)
                {
                    Shared.Log.LogWarning("QUAVETO: the game's trap was not found; Disengage marks its snare with a ring.");
                    return;
                }
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(TrapPrefab, donor);
                if (clone == null) return;
                Trap trap = clone.GetComponent<Trap>();
                // The visual references are read now because the Trap component is destroyed with
                // the other behaviours below.
                GameObject armed = trap.m_visualArmed;
                GameObject unarmed = trap.m_visualUnarmed;
                // Removes the object that deals the trap's own damage.
                if (trap.m_AOE != null) Object.DestroyImmediate(trap.m_AOE);
                foreach (ParticleSystem particles in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // The emission module is a handle, so disabling it through this local copy
                    // changes the particle system itself.
                    ParticleSystem.EmissionModule emission = particles.emission;
                    emission.enabled = false;
                    ParticleSystemRenderer particleRenderer = particles.GetComponent<ParticleSystemRenderer>();
                    if (particleRenderer != null) particleRenderer.enabled = false;
                }
                foreach (Light light in clone.GetComponentsInChildren<Light>(true))
                    light.enabled = false;
                foreach (AudioSource audio in clone.GetComponentsInChildren<AudioSource>(true))
                    audio.enabled = false;
                // At most four passes: Unity refuses to remove a component that another one
                // requires, so a later pass picks up what an earlier one left. ZNetView and
                // ZSyncTransform stay for network sync. removed is set on every attempt, so the
                // cap can end the loop as well as an empty pass.
                for (int pass = 0; pass < 4; pass++)
                {
                    bool removed = false;
                    foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (behaviour is ZNetView || behaviour is ZSyncTransform) continue;
                        Object.DestroyImmediate(behaviour);
                        removed = true;
                    }
                    if (!removed) break;
                }
                // Colliders go so the look neither blocks movement nor reacts to anything touching
                // it.
                foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
                    Object.DestroyImmediate(collider);
                ZNetView view = clone.GetComponent<ZNetView>();
                // Not persistent, so the look is not saved with the world.
                if (view != null) view.m_persistent = false;
                if (armed != null) armed.SetActive(true);
                // The clone starts armed; the unarmed visual is hidden only when it is a different
                // object.
                if (unarmed != null && unarmed != armed) unarmed.SetActive(false);
                // Added after the removal passes, so TrapLook is not destroyed with the donor's
                // scripts.
                TrapLook look = clone.AddComponent<TrapLook>();
                look.m_armed = armed;
                look.m_shut = unarmed;
                // Registered so ZNetScene can spawn the look by name on other clients.
                PrefabManager.Instance.AddPrefab(clone);
                _trap = clone;
            }
            catch (System.Exception e)
            {
                // Any exception leaves _trap null, so casts fall back to the ring marker.
                Shared.Log.LogWarning("QUAVETO: Disengage's trap could not be made, it marks its snare with a ring: " + e.Message);
            }
        }

        internal override bool Activate(Player player)
        {
            Rigidbody body = player != null ? player.GetComponent<Rigidbody>() : null;
            // Returns false without effect when there is no rigidbody or the player is swimming,
            // attached or placing.
            if (body == null || player.IsSwimming() || player.IsAttached() || player.InPlaceMode()) return false;
            Vector3 at = Ground(player.transform.position);
            Vector3 back = -player.transform.forward;
            back.y = 0f;
            // The backward direction is flattened; if it is nearly vertical, world back is used.
            back = back.sqrMagnitude > 0.01f ? back.normalized : Vector3.back;
            float damage = TrapDamage(player);
            int rank = Mathf.Clamp(Upgrade, 0, _roots.Count - 1);
            // A root hash of 0 means the hit applies no hold effect.
            int root = _roots.Count > 0 ? _roots[rank].NameHash() : 0;
            // Hold time sent in tenths of a second, e.g. 2.5 s becomes 25; kept within 1..300 to
            // match the 30 s cap.
            short rootTenths = (short)Mathf.Clamp(Mathf.RoundToInt(RootSeconds(Upgrade, Abilities.LevelFactor(player)) * 10f), 1, 300);
            float seconds = Mathf.Clamp(_trapSeconds?.Value ?? 20f, 2f, 120f);
            GameObject look = null;
            if (_trap != null && ZNetScene.instance != null)
            {
                // LookRotation(-back) turns the look the way the archer faced.
                look = Object.Instantiate(_trap, at, Quaternion.LookRotation(-back));
                ZNetView view = look.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                    view.GetZDO().Set(UntilHash, (float)(ZNet.instance.GetTimeSeconds() + seconds + 2d));
            }
            // The Snare gets its own object at the spot instead of riding on the player.
            new GameObject("QUAVETO_Snare").AddComponent<Snare>().Begin(player, at, Mathf.Clamp(_trapRadius?.Value ?? 1.5f, 0.5f, 5f), seconds, damage, root, rootTenths, look);
            float gravity = Mathf.Abs(Physics.gravity.y) > 0.1f ? Mathf.Abs(Physics.gravity.y) : 9.81f;
            // Flight time 12 / g; with g = 9.81 it is about 1.22 s, kept within 0.3..1.5 s.
            float flight = Mathf.Clamp(12f / gravity, 0.3f, 1.5f);
            float distance = Mathf.Clamp(_distance?.Value ?? 8f, 2f, 20f);
            // Example: 8 m over 1.22 s gives about 6.5 m/s backward, and the jump adds 6 m/s
            // upward.
            Vector3 speed = back * (distance / flight);
            player.ForceJump(speed + Vector3.up * 6f, false);
            // ForceJump gives the first push; Leap reapplies the horizontal part each physics step
            // for the flight time.
            Leap.Begin(player, body, speed, flight);
            return true;
        }

        private static Vector3 Ground(Vector3 at)
        {
            int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            RaycastHit hit;
            // Casts from 0.5 m above down to 6 m, ignoring triggers; with no hit the player's own
            // position is used.
            if (!Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out hit, 6f, mask, QueryTriggerInteraction.Ignore)) return at;
            return hit.point;
        }

        private float TrapDamage(Player player)
        {
            // Power comes from the ability base; with share 0.5, Power 1, a bow of 50 total damage
            // and factor 1.2, the trap deals 30.
            float share = Mathf.Max(0f, _damage?.Value ?? 0.5f) * Power;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Bows)
            {
                HitData.DamageTypes bow = weapon.GetDamage();
                // All eight damage types of the held bow are summed, then scaled by the ability
                // factor and the share.
                return (bow.m_blunt + bow.m_slash + bow.m_pierce + bow.m_fire + bow.m_frost + bow.m_lightning + bow.m_poison + bow.m_spirit) * Abilities.AbilityFactor(player, weapon) * share;
            }
            ItemDrop.ItemData amulet;
            AbilityClass kind = Abilities.Equipped(player, out amulet);
            // With no bow in hand, the reference damage of the amulet's tier is used, or 30
            // without an amulet, scaled by the player's level factor.
            return (kind != null && amulet != null ? kind.ReferenceForBiome(kind.BiomeTier(amulet.m_quality)) : 30f) * Abilities.LevelFactor(player) * share;
        }

        private static readonly string[] TrapDonors = new string[] { "fuling_trap", "piece_trap_troll" };
        /// <summary>
        /// ZDO keys shared by Snare, which writes them, and TrapLook, which reads them.
        /// </summary>
        private static readonly int ShutHash = "quaveto_snare_shut".GetStableHashCode();
        private static readonly int UntilHash = "quaveto_snare_until".GetStableHashCode();

        // Keeps the backward speed of the leap until it lands or the time is up.
        private sealed class Leap : MonoBehaviour
        {
            private Player _player;
            private Rigidbody _body;
            private Vector3 _speed;
            private float _start;
            private float _until;

            internal static void Begin(Player player, Rigidbody body, Vector3 speed, float seconds)
            {
                // An existing Leap is reused, so a new cast restarts it.
                Leap leap = player.GetComponent<Leap>() ?? player.gameObject.AddComponent<Leap>();
                leap._player = player;
                leap._body = body;
                leap._speed = speed;
                leap._start = Time.time;
                leap._until = Time.time + seconds;
                leap.enabled = true;
            }

            private void FixedUpdate()
            {
                // Grounding ends the leap only after 0.15 s, giving the jump time to leave the
                // ground.
                if (_player == null || _body == null || Time.time >= _until || _player.IsDead() || _player.IsSwimming() || _player.IsAttached()
                    || (Time.time - _start > 0.15f && _player.IsOnGround()))
                {
                    enabled = false;
                    return;
                }
                Vector3 velocity = _body.linearVelocity;
                // Vertical velocity is kept, so gravity still shapes the arc.
                _body.linearVelocity = new Vector3(_speed.x, velocity.y, _speed.z);
            }
        }

        // Shows the trap shut once it caught someone and removes it when its time is over.
        internal sealed class TrapLook : MonoBehaviour
        {
            /// <summary>
            /// Public so the values set on the prefab in RegisterTrap are carried into each
            /// instance.
            /// </summary>
            public GameObject m_armed;
            public GameObject m_shut;
            private ZNetView _view;
            private bool _isShut;
            private float _nextLook;

            private void Awake()
            {
                _view = GetComponent<ZNetView>();
            }

            private void Update()
            {
                // Polls the ZDO at most every 0.1 s.
                if (_view == null || !_view.IsValid() || Time.time < _nextLook) return;
                _nextLook = Time.time + 0.1f;
                ZDO zdo = _view.GetZDO();
                // Shutting happens once and is never undone.
                if (!_isShut && zdo.GetBool(ShutHash, false))
                {
                    _isShut = true;
                    if (m_shut != null && m_shut != m_armed)
                    {
                        if (m_armed != null) m_armed.SetActive(false);
                        m_shut.SetActive(true);
                    }
                }
                float until = zdo.GetFloat(UntilHash, 0f);
                // Only the owner removes the look; an expiry of 0 means none was stored.
                if (until > 0f && _view.IsOwner() && ZNet.instance != null && ZNet.instance.GetTimeSeconds() > until)
                    ZNetScene.instance?.Destroy(gameObject);
            }
        }

        // Watches the spot and catches the first enemy inside it.
        private sealed class Snare : MonoBehaviour
        {
            /// <summary>
            /// Shared list, cleared before each range query.
            /// </summary>
            private static readonly List<Character> Near = new List<Character>();
            private Player _owner;
            private Vector3 _at;
            private float _radius;
            private float _until;
            private float _damage;
            private int _root;
            private short _rootTenths;
            private GameObject _look;
            private float _nextRing;
            private float _nextCheck;
            /// <summary>
            /// A negative value means nothing has been caught yet.
            /// </summary>
            private float _removeAt = -1f;

            internal void Begin(Player owner, Vector3 at, float radius, float seconds, float damage, int root, short rootTenths, GameObject look)
            {
                _rootTenths = rootTenths;
                _owner = owner;
                _at = at;
                _radius = radius;
                _until = Time.time + seconds;
                _damage = damage;
                _root = root;
                _look = look;
            }

            private void Update()
            {
                // After a catch the shut look stays 1.5 s, then everything is removed.
                if (_removeAt >= 0f)
                {
                    if (Time.time >= _removeAt) Finish();
                    return;
                }
                // The snare ends when its owner is gone or its wait is over.
                if (_owner == null || Time.time >= _until)
                {
                    Finish();
                    return;
                }
                // Without a networked look a ring is drawn every 2 s for up to 2.1 s, never past
                // the snare's end.
                if (_look == null && Time.time >= _nextRing)
                {
                    _nextRing = Time.time + 2f;
                    BossSpells.ShowMarker(_at, _radius, Mathf.Min(2.1f, _until - Time.time));
                }
                if (Time.time < _nextCheck) return;
                // Nearby characters are checked at most every 0.1 s.
                _nextCheck = Time.time + 0.1f;
                Near.Clear();
                Character.GetCharactersInRange(_at, _radius, Near);
                foreach (Character character in Near)
                {
                    // Only a living enemy of the owner qualifies; the first one found is caught
                    // and the rest are ignored.
                    if (character == null || character == _owner || character.IsDead() || !BaseAI.IsEnemy(_owner, character)) continue;
                    Catch(character);
                    ZNetView view = _look != null ? _look.GetComponent<ZNetView>() : null;
                    if (view != null && view.IsValid())
                    {
                        // Ownership is claimed so this client may write the shut flag.
                        if (!view.IsOwner()) view.ClaimOwnership();
                        view.GetZDO().Set(ShutHash, true);
                        _removeAt = Time.time + 1.5f;
                        return;
                    }
                    // Without a networked look the snare ends right after the catch.
                    Finish();
                    return;
                }
            }

            private void Finish()
            {
                if (_look != null)
                {
                    ZNetView view = _look.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        // Ownership is taken before asking the scene to remove the networked look.
                        if (!view.IsOwner()) view.ClaimOwnership();
                        ZNetScene.instance?.Destroy(_look);
                    }
                    else
                    {
                        // A look without a valid network view is only a local object.
                        Object.Destroy(_look);
                    }
                }
                Object.Destroy(gameObject);
            }

            private void Catch(Character target)
            {
                // Bosses and chieftains get hash 0 below, so they take the damage but no hold.
                bool unheld = Plugin.IsBoss(target) || Chieftains.Is(target);
                // The hit can be neither dodged nor blocked and raises no skill; m_itemLevel
                // carries the hold time for SnareEffect.SetLevel.
                HitData hit = new HitData
                {
                    m_point = target.GetCenterPoint(),
                    m_dir = Vector3.up,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_skill = Skills.SkillType.None,
                    m_skillRaiseAmount = 0f,
                    m_dodgeable = false,
                    m_blockable = false,
                    m_statusEffectHash = unheld ? 0 : _root,
                    m_itemLevel = _rootTenths
                };
                // The trap's only damage is pierce.
                hit.m_damage.m_pierce = _damage;
                hit.SetAttacker(_owner);
                target.Damage(hit);
            }
        }
    }

    // The hold of the trap; its time comes in tenths of a second through the hit's item level.
    internal sealed class SnareEffect : SE_Stats
    {
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // The base level is set first, then replaced: item level 25 gives 2.5 s, and 0 keeps
            // the registered duration.
            if (itemLevel > 0) m_ttl = itemLevel / 10f;
        }
    }

    // The Tranquilizer: the next shot of the bow or crossbow carries a sedative instead of
    // harm — the shot deals no damage, the beast it hits stands still for a few seconds, then
    // goes back to its ways (it attacks if enemies are near). Melee does not bank the arm.
    internal sealed class SleepArrow : Ability
    {
        /// <summary>
        /// Set by the constructor and read by the Harmony patches below.
        /// </summary>
        internal static SleepArrow Instance;
        internal SleepArrow() : base("SleepArrow", "ability_sleep_arrow")
        {
            Instance = this;
        }
        protected override float DefaultCost { get { return 100f; } }
        protected override float DefaultTalentCost { get { return 40f; } }
        protected override float DefaultCooldown { get { return 600f; } }
        protected override int DefaultChargeLevels { get { return 1; } }
        protected override int DefaultMaxCharges { get { return 8; } }
        protected override string English { get { return "Tranquilizer"; } }
        protected override string Russian { get { return "Транквилизатор"; } }
        private ConfigEntry<float> _seconds, _secondsPerRank, _wait;
        private ConfigEntry<float> _tameMinutes, _tameBonus;

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _seconds = ConfigCategories.BindConfig(config, section, "SleepArrowSeconds", 6f,
                "EN: Seconds a beast hit by the Tranquilizer stands still; then it goes back to its ways (it attacks if enemies are near). RU: Сколько секунд бездействует зверь, в которого попал Транквилизатор; потом он ведёт себя как обычно (нападает, если рядом враги).", true, order++,
                new AcceptableValueRange<float>(0.5f, 120f), null, null);
            _secondsPerRank = BindPerRank(config, section, ref order, "SecondsPerRank", 1f,
                "the beast stands still this many seconds longer.", "зверь бездействует на столько секунд дольше.", 30f);
            _wait = ConfigCategories.BindConfig(config, section, "TranqWaitSeconds", 20f,
                "EN: Seconds the prepared shot waits; if nothing is shot, it is lost. RU: Сколько секунд подготовленный выстрел ждёт; если выстрела нет, он пропадает.", true, order++,
                new AcceptableValueRange<float>(3f, 120f), null, null);
            _tameMinutes = ConfigCategories.BindConfig(config, section, "TranqTameMinutes", 5f,
                "EN: Minutes after the hit during which the beast grows tame faster (the time is kept on the beast; a new hit starts it over, nothing adds up). RU: Сколько минут после попадания зверь приручается быстрее (время хранится на звере; новое попадание начинает его заново, ничего не копится).", true, order++,
                new AcceptableValueRange<float>(0f, 120f), null, null);
            _tameBonus = ConfigCategories.BindConfig(config, section, "TranqTameBonusPercent", 10f,
                "EN: Percent faster taming meanwhile. RU: На сколько процентов быстрее приручение всё это время.", true, order++,
                new AcceptableValueRange<float>(0f, 500f), null, null);
        }

        protected override void UpgradeParts(System.Collections.Generic.List<string> parts, int level)
        {
            parts.Add(Levels.L("+" + Levels.Num((_secondsPerRank?.Value ?? 1f) * level) + " s still", "+" + Levels.Num((_secondsPerRank?.Value ?? 1f) * level) + " с бездействия"));
        }

        internal float SleepSeconds
        {
            // Base seconds plus the rank bonus and the Beastmaster talent, kept within 0.5..600 s.
            get { return Mathf.Clamp((_seconds?.Value ?? 6f) + PerRank(_secondsPerRank, 1f) + BeastmasterTalents.DeepSleepSeconds, 0.5f, 600f); }
        }
        // How long after the hit the beast accepts taming faster.
        internal long TameMs { get { return (long)(Mathf.Clamp(_tameMinutes?.Value ?? 5f, 0f, 120f) * 60000f); } }
        // The factor by which taming goes faster meanwhile.
        internal float TameFactor { get { return 1f + Mathf.Max(0f, _tameBonus?.Value ?? 10f) / 100f; } }
        internal string Text()
        {
            return Levels.L("The next shot of your bow or crossbow carries a tranquilizer and deals no damage: the beast it hits stands still for " + Levels.Num(SleepSeconds) + " s, then goes back to its ways (it attacks if enemies are near). For " + Levels.Num(TameMs / 60000f) + " min after the hit it grows tame " + Levels.Num((TameFactor - 1f) * 100f) + "% faster. A hit wakes it.",
                "Следующий выстрел лука или арбалета несёт транквилизатор и не ранит: зверь, в которого он попал, " + Levels.Num(SleepSeconds) + " с бездействует, потом ведёт себя как обычно (нападает, если рядом враги). " + Levels.Num(TameMs / 60000f) + " мин после попадания он приручается на " + Levels.Num((TameFactor - 1f) * 100f) + "% быстрее. Удар его будит.");
        }

        private StatusEffect _marker;

        internal override void Register()
        {
            // The marker is made once; each activation only resets its duration and icon.
            if (_marker != null) return;
            _marker = ScriptableObject.CreateInstance<SE_Stats>();
            _marker.name = "SE_QUAVETO_" + Id;
            _marker.m_name = Name;
            _marker.m_tooltip = "$quaveto_ab_armed";
            _marker.m_icon = Icon;
        }

        internal override bool Activate(Player player)
        {
            SEMan man = player.GetSEMan();
            if (_marker == null || man == null) return false;
            // While already armed, the player is told and the cast returns false.
            if (IsArmed(player))
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Format("$msg_quaveto_ab_ready", Abilities.Localize(Name)));
                return false;
            }
            // The marker's lifetime is the wait time, so an unused arm runs out with it.
            _marker.m_ttl = Mathf.Clamp(_wait?.Value ?? 20f, 3f, 120f);
            _marker.m_icon = Icon;
            man.AddStatusEffect(_marker, true);
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // A crossbow that needs reloading is unloaded unless RapidReload is on for the player.
            if (weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Crossbows && weapon.m_shared.m_attack.m_requiresReload && !RapidReload.IsOnFor(player))
                player.ResetLoadedWeapon();
            return true;
        }

        internal override bool IsArmed(Player player)
        {
            SEMan man = player?.GetSEMan();
            // Being armed means the marker is among the player's active status effects.
            return _marker != null && man != null && man.HaveStatusEffect(_marker.NameHash());
        }

        private void Disarm(Player player) { if (IsArmed(player)) player.GetSEMan().RemoveStatusEffect(_marker.NameHash(), true); }

        /// <summary>
        /// Read the attack's private character and weapon fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = Shared.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = Shared.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");

        // The hit type that marks the tranquilizer's shot.
        private const HitData.HitType TranquilizerHit = (HitData.HitType)217;

        /// <summary>
        /// _launching is set while an armed bow or crossbow burst runs; _carried records that a
        /// projectile in it was tagged.
        /// </summary>
        private static bool _launching;
        private static bool _carried;

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class BurstPatch
        {
            private static void Prefix(Attack __instance)
            {
                Player player = Player.m_localPlayer;
                // Child projectiles spawned by ArmedBolt are left alone.
                if (Instance == null || player == null || ArmedBolt.SpawningChild) return;
                // Only the local player's own attacks count.
                if (AttackCharacter == null || AttackCharacter(__instance) != player) return;
                ItemDrop.ItemData weapon = AttackWeapon != null ? AttackWeapon(__instance) : null;
                Skills.SkillType kind = weapon?.m_shared != null ? weapon.m_shared.m_skillType : Skills.SkillType.None;
                if (kind != Skills.SkillType.Bows && kind != Skills.SkillType.Crossbows) return;
                if (!Instance.IsArmed(player)) return;
                _launching = true;
                _carried = false;
            }
            /// <summary>
            /// Runs even if the burst throws, so both flags are always reset. The arm is removed
            /// only when a projectile was tagged, so a burst that spawns none keeps it.
            /// </summary>
            private static void Finalizer()
            {
                if (_launching && _carried && Instance != null && Player.m_localPlayer != null)
                    Instance.Disarm(Player.m_localPlayer);
                _launching = false;
                _carried = false;
            }
        }
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class SetupPatch
        {
            private static void Prefix(Character owner, HitData hitData)
            {
                // Only projectiles set up during a flagged burst and owned by the local player are
                // tagged.
                if (!_launching || hitData == null || owner == null || owner != Player.m_localPlayer) return;
                // Every projectile set up in that burst gets the tranquilizer hit type.
                hitData.m_hitType = TranquilizerHit;
                _carried = true;
            }
        }
    }
}

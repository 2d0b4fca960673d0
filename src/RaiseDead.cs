/*
 * Adds a castable ability that raises a networked skeleton archer, built by cloning a vanilla
 * friendly skeleton and its bow. Register builds the prefab once. Activate places a copy beside
 * the caster and writes its lifetime, arrow damage and burst numbers into its ZDO, where the
 * RaisedArcher component reads them back. Harmony patches connect it to the game: one registers
 * the effect RPC at game start, one turns an unsummon into a burst, and one rewrites the damage of
 * the skeleton's arrows. SenseRadius is static and reaches the config through the last constructed
 * instance.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUAVETO
{
    // "Raise Undead": raise a skeleton archer that fights for you. It stands where you cast
    // it, watches around itself, and shoots until, at the numbers' end, it falls apart and
    // burns.
    internal sealed class RaiseDead : global::QUAVETO.Ability
    {
        private const string Prefab = "QUAVETO_RaisedArcher";
        private const string BowPrefab = "QUAVETO_RaisedArcherBow";
        /// <summary>
        /// Name of the routed RPC that carries a position and an effect kind to every client, so
        /// the sender and the registered handler must use the same string.
        /// </summary>
        private const string FxRpc = "QUAVETO_RaisedFx";

        /// <summary>
        /// Effect kinds sent over FxRpc: OnFx plays the rise for FxRise and the burst for any other
        /// value.
        /// </summary>
        private const int FxRise = 0;
        private const int FxBurst = 1;

        /// <summary>
        /// Set by the constructor so that static members such as SenseRadius can read this
        /// ability's config, and the last instance constructed wins.
        /// </summary>
        private static RaiseDead _instance;
        private static EffectList _riseFx;
        private static EffectList _burstFx;
        /// <summary>
        /// Zero means the mask is not built yet, and SpawnPoint fills it on first use.
        /// </summary>
        private static int _groundMask;

        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _shot;
        private ConfigEntry<float> _interval;
        private ConfigEntry<float> _sense;
        private ConfigEntry<float> _health;
        private ConfigEntry<float> _blast;
        private ConfigEntry<float> _blastRadius;
        private ConfigEntry<float> _healthPerRank;
        private ConfigEntry<float> _shotPerRank;

        private GameObject _prefab;
        private ItemDrop _bow;
        /// <summary>
        /// Set once a build attempt has failed so that Register does not retry, while missing
        /// vanilla prefabs leave it false so a later call can still succeed.
        /// </summary>
        private bool _failed;

        internal RaiseDead()
            : base("RaiseDead", "ability_raise_dead")
        {
            _instance = this;
        }

        protected override float DefaultCost { get { return 100f; } }
        protected override float DefaultCooldown { get { return 30f; } }
        protected override string English { get { return "Raise Undead"; } }
        protected override string Russian { get { return "Воскрешение нежити"; } }
        protected override int DefaultCharges { get { return 2; } }

        // How far the skeleton sees, read by the archer when it wakes.
        internal static float SenseRadius
        {
            // With no instance or unbound config it reads 20, and the clamp repeats the config
            // range, so a stored 50 reads as 40.
            get { return Mathf.Clamp(_instance?._sense?.Value ?? 20f, 5f, 40f); }
        }

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _seconds = ConfigCategories.BindConfig(config, section, "RaiseDeadSeconds", 10f,
                "EN: Seconds the skeleton archer stands; then it bursts. " +
                "RU: Сколько секунд стоит скелет-лучник; потом он взрывается.",
                true, order++, new AcceptableValueRange<float>(3f, 60f));
            _shot = ConfigCategories.BindConfig(config, section, "RaiseDeadShotDamage", 50f,
                "EN: Pierce damage of each of the skeleton's arrows with a first-level amulet; it " +
                "grows with the amulet's level like every ability (DamagePerLevel: +15% a level, " +
                "102.5 at level 8). It does not depend on the bow in your hand. " +
                "RU: Колющий урон каждой стрелы скелета с амулетом 1-го уровня; растёт с уровнем " +
                "амулета, как у всех способностей (DamagePerLevel: +15% за уровень, 102,5 на 8-м). " +
                "От лука в руке не зависит.",
                true, order++, new AcceptableValueRange<float>(1f, 1000f));
            _interval = ConfigCategories.BindConfig(config, section, "RaiseDeadShotInterval", 1f,
                "EN: Seconds between the skeleton's shots (its bow's draw sets a floor of about a " +
                "second). " +
                "RU: Секунд между выстрелами скелета (натяжение его лука не даёт стрелять сильно " +
                "чаще раза в секунду).",
                true, order++, new AcceptableValueRange<float>(0.3f, 5f));
            // Changes the registered bow's interval whenever the setting changes, not only at
            // registration.
            _interval.SettingChanged += (_, __) => TuneBow();
            _sense = ConfigCategories.BindConfig(config, section, "RaiseDeadRadius", 20f,
                "EN: How far the skeleton sees enemies, in meters from itself. " +
                "RU: На каком расстоянии скелет видит врагов, в метрах от себя.",
                true, order++, new AcceptableValueRange<float>(5f, 40f));
            _health = ConfigCategories.BindConfig(config, section, "RaiseDeadHealth", 400f,
                "EN: Health of the skeleton archer (the Dead Raiser's skeletons have 400). " +
                "RU: Здоровье скелета-лучника (у скелетов Воскрешателя 400).",
                true, order++, new AcceptableValueRange<float>(10f, 10000f));
            _blast = ConfigCategories.BindConfig(config, section, "RaiseDeadBlastDamage", 100f,
                "EN: Fire damage the skeleton's burst deals to every enemy within " +
                "RaiseDeadBlastRadius, with a first-level amulet; it grows with the amulet's " +
                "level like the arrows. Fire burns over a few seconds, as in vanilla. " +
                "RU: Урон огнём, который взрыв скелета наносит каждому врагу в RaiseDeadBlastRadius, " +
                "с амулетом 1-го уровня; растёт с уровнем амулета, как и стрелы. Огонь жжёт несколько " +
                "секунд, как в ванили.",
                true, order++, new AcceptableValueRange<float>(0f, 5000f));
            _blastRadius = ConfigCategories.BindConfig(config, section, "RaiseDeadBlastRadius", 5f,
                "EN: Radius of the burst in meters. RU: Радиус взрыва в метрах.",
                true, order++, new AcceptableValueRange<float>(1f, 15f));
            _healthPerRank = BindPerRank(config, section, ref order, "HealthPerRank", 200f,
                "the skeleton has this much more health.",
                "у скелета столько здоровья сверху.", 5000f);
            _shotPerRank = BindPerRank(config, section, ref order, "ShotDamagePerRank", 50f,
                "each of the skeleton's arrows deals this much more damage.",
                "каждая стрела скелета наносит столько урона сверху.", 1000f);
            // This ability's pieces are not the same, so they do not share one fix: the arrow
            // to 50 and the blast to 250.
            Shared.Retune(_shot, 50f);
            Shared.Retune(_shotPerRank, 50f);
            Shared.Retune(_blast, 250f);
        }

        /// <summary>
        /// Worked example: level 3 with the defaults gives "+600 health, +150 arrow damage", and
        /// the 200 and 50 fallbacks apply before config is bound.
        /// </summary>
        protected override void UpgradeParts(List<string> parts, int level)
        {
            // The skeleton's health and the damage of its arrows.
            parts.Add(string.Format(Levels.L("+{0} health, +{1} arrow damage",
                    "+{0} здоровья, +{1} урона стрелы"),
                Levels.Num((_healthPerRank?.Value ?? 200f) * level),
                Levels.Num((_shotPerRank?.Value ?? 50f) * level)));
        }

        // The prefab is a clone of Skeleton_Friendly, armed with a clone of its bow, so the
        // archer keeps the model, the animations, the death and the body.
        internal override void Register()
        {
            // Builds at most once: a finished prefab, an earlier failure or no PrefabManager yet
            // ends the call.
            if (_prefab != null || _failed || PrefabManager.Instance == null)
            {
                return;
            }
            // Both vanilla sources must already be loaded, otherwise it returns quietly and can be
            // called again later.
            if (PrefabManager.Instance.GetPrefab("Skeleton_Friendly") == null ||
                PrefabManager.Instance.GetPrefab("skeleton_bow2") == null)
            {
                return;
            }
            try
            {
                var bowData = new CustomItem(BowPrefab, "skeleton_bow2");
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(
                    Prefab, "Skeleton_Friendly");
                var character = prefab != null ? prefab.GetComponent<Humanoid>() : null;
                // Any missing piece marks the ability failed, so Activate, which needs _prefab,
                // refuses every cast after that.
                if (bowData.ItemDrop == null || character == null ||
                    !ItemManager.Instance.AddItem(bowData))
                {
                    _failed = true;
                    Shared.Log.LogError("QUAVETO: Raise Undead could not make its skeleton archer.");
                    return;
                }
                character.m_name = "$enemy_quaveto_raisedarcher";
                // Clearing default items, shields and sets and making the cloned bow the only
                // random weapon means the archer spawns holding just that bow.
                character.m_defaultItems = Array.Empty<GameObject>();
                character.m_randomWeapon = new[] { bowData.ItemPrefab };
                character.m_randomShield = Array.Empty<GameObject>();
                character.m_randomSets = Array.Empty<Humanoid.ItemSet>();
                var dropper = prefab.GetComponent<CharacterDrop>();
                if (dropper != null)
                {
                    // An empty drop list means the skeleton's body leaves no loot.
                    dropper.m_drops = new List<CharacterDrop.Drop>();
                }
                // The component goes on the prefab before AddPrefab, so every spawned copy carries
                // the timer and burst logic.
                prefab.AddComponent<RaisedArcher>();
                PrefabManager.Instance.AddPrefab(prefab);
                _bow = bowData.ItemDrop;
                _prefab = prefab;
                // Applied here as well as on SettingChanged, since before this point there is no
                // bow to tune.
                TuneBow();
            }
            catch (Exception ex)
            {
                _failed = true;
                Shared.Log.LogError("QUAVETO: Raise Undead failed. " + ex);
            }
        }

        // The wait between the skeleton's shots is its bow's AI attack interval.
        private void TuneBow()
        {
            if (_bow?.m_itemData?.m_shared != null)
            {
                // The clamp repeats the config range, so a value such as 0.1 becomes 0.3.
                _bow.m_itemData.m_shared.m_aiAttackInterval =
                    Mathf.Clamp(_interval?.Value ?? 1f, 0.3f, 5f);
            }
        }

        // The skeleton's numbers ride its ZDO, set right after it is made.
        internal override bool Activate(Player player)
        {
            // With no prefab (never built or failed) or no network session nothing can be raised,
            // so the cast reports false.
            if (_prefab == null || ZNet.instance == null)
            {
                return false;
            }
            Vector3 at = SpawnPoint(player);
            // The skeleton faces the same way as the caster, not toward the caster.
            GameObject instance = UnityEngine.Object.Instantiate(_prefab, at,
                Quaternion.LookRotation(player.transform.forward));
            var nview = instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }
            // level scales the base shot and blast, and the per-rank terms are added after it, so
            // they do not grow with level but are still multiplied by growth.
            float level = Abilities.LevelFactor(player) * Power;
            // How the amulet of this tier reads the weapon in hand; the skeleton's shot and its
            // burst take this.
            float growth = ArmorLevels.WeaponBaseFactor(Abilities.AmuletTier(player)) *
                ArmorLevels.Growth(player.GetCurrentWeapon());
            ZDO z = nview.GetZDO();
            // Stores an absolute network-time deadline in ticks, which RaisedArcher.Tick compares
            // against; with 10 seconds that is now plus 100,000,000 ticks.
            z.Set(RaisedArcher.ZdoUntil, ZNet.instance.GetTime().Ticks +
                TimeSpan.FromSeconds(Mathf.Clamp(_seconds?.Value ?? 10f, 3f, 60f)).Ticks);
            // Worked example: base 50, level 2, a per-rank term of 50 and growth 1.5 give (50 × 2
            // + 50) × 1.5 = 225 pierce per arrow, the value ShotPatch later writes into each hit.
            z.Set(RaisedArcher.ZdoShot, (Mathf.Max(1f, _shot?.Value ?? 50f) * level +
                PerRank(_shotPerRank, 50f)) * growth);
            // The blast has no per-rank term, and a zero blast stays zero, so Burst plays its
            // effect but deals no damage.
            z.Set(RaisedArcher.ZdoBlast, Mathf.Max(0f, _blast?.Value ?? 100f) * level * growth);
            z.Set(RaisedArcher.ZdoBlastRadius, Mathf.Clamp(_blastRadius?.Value ?? 5f, 1f, 15f));
            var body = instance.GetComponent<Character>();
            if (body != null)
            {
                // Sets max health first and then current health so the skeleton starts full; the
                // default 400 plus a per-rank term of 400 gives 800.
                float h = Mathf.Max(10f, _health?.Value ?? 400f) +
                    PerRank(_healthPerRank, 200f);
                body.SetMaxHealth(h);
                body.SetHealth(h);
            }
            // Yours: it fights the enemies only (the prefab's groups) and never you.
            instance.GetComponent<Tameable>()?.Command(player, false);
            // Puts its AI straight into the alerted state instead of idle.
            instance.GetComponent<BaseAI>()?.Alert();
            // Sent to everybody, the caster included, so each client plays the rise effect at the
            // spawn point.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, FxRpc,
                new object[] { at, FxRise });
            return true;
        }

        private static Vector3 SpawnPoint(Player player)
        {
            if (_groundMask == 0)
            {
                // Only these layers count as ground for the raycast below.
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "terrain");
            }
            Transform tf = player.transform;
            // The point is 1.6 m to the caster's right and 0.8 m behind, so the skeleton does not
            // spawn inside the caster.
            Vector3 at = tf.position + tf.right * 1.6f - tf.forward * 0.8f;
            // Casts from 2 m above that point down 6 m, so ground from 2 m above to 4 m below is
            // found, and with no hit the unadjusted point is used as it is.
            if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 6f,
                    _groundMask))
            {
                return hit.point;
            }
            return at;
        }

        // The caster's reading of an enemy: no fire of yours on another player, in PvP.
        internal static void Burst(Character body, ZDO zdo)
        {
            Vector3 at = body.GetCenterPoint();
            float blast = zdo.GetFloat(RaisedArcher.ZdoBlast, 0f);
            float range = zdo.GetFloat(RaisedArcher.ZdoBlastRadius, 5f);
            // The effect is sent before the zero check, so a burst that deals no damage is still
            // seen.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, FxRpc,
                new object[] { at, FxBurst });
            if (blast <= 0f)
            {
                return;
            }
            // The caster is looked up by the ZDO's follow name; if none is found, the skeleton
            // itself is the attacker and the hit counts as an enemy hit.
            Player caster = Shared.FindPlayer(zdo.GetString(ZDOVars.s_follow, ""));
            var inside = new List<Character>();
            Character.GetCharactersInRange(at, range, inside);
            foreach (Character target in inside)
            {
                // Skips the skeleton itself, the dead, all players, tamed creatures and anything
                // BaseAI does not count as the skeleton's enemy.
                if (target == null || target == body || target.IsDead() || target.IsPlayer() ||
                    target.IsTamed() || !BaseAI.IsEnemy(body, target))
                {
                    continue;
                }
                // Fire damage that cannot be dodged or blocked, pushes with force 20 and raises no
                // skill.
                var hit = new HitData
                {
                    m_damage = new HitData.DamageTypes { m_fire = blast },
                    m_point = target.GetCenterPoint(),
                    m_dir = (target.transform.position - at).normalized,
                    m_pushForce = 20f,
                    m_skill = Skills.SkillType.Bows,
                    m_skillRaiseAmount = 0f,
                    m_dodgeable = false,
                    m_blockable = false,
                    m_hitType = caster != null ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
                };
                hit.SetAttacker(caster != null ? (Character)caster : body);
                target.Damage(hit);
            }
        }

        // Everyone's client: the vanilla effect of the vanilla thing, which carry the sound.
        private static void OnFx(long sender, Vector3 at, int kind)
        {
            if (kind == FxRise)
            {
                // Effects are fetched lazily and cached, with the staff's own spawn effects
                // preferred and a named fallback; if both miss, the field stays null and the next
                // call tries again.
                _riseFx = _riseFx ??
                    PrefabManager.Instance?.GetPrefab("staff_skeleton_spawn")
                        ?.GetComponent<SpawnAbility>()?.m_spawnEffects ??
                    AbilityFx.Get("fx_summon_skeleton_spawn");
                _riseFx?.Create(at, Quaternion.identity);
            }
            else
            {
                // The burst uses the same caching, with the fireball staff's hit effects first and
                // then the named explosion.
                _burstFx = _burstFx ?? ArmedBolt.HitEffectsOf("StaffFireball") ??
                    AbilityFx.Get("fx_fireball_staff_explosion");
                _burstFx?.Create(at, Quaternion.identity);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RpcPatch
        {
            private static void Postfix()
            {
                // Registered after each Game.Start so that every client has a handler for the
                // routed effect RPC.
                ZRoutedRpc.instance?.Register<Vector3, int>(FxRpc, OnFx);
            }
        }

        // Unsummoning the skeleton is the cast coming to its end: it bursts instead of falling.
        [HarmonyPatch(typeof(Tameable), "RPC_UnSummon")]
        private static class UnsummonPatch
        {
            /// <summary>
            /// Runs before the vanilla unsummon, while the skeleton still exists, and acts only on
            /// raised archers; Fall then bursts only on the owner's side.
            /// </summary>
            private static void Prefix(Tameable __instance)
            {
                var raised = __instance != null
                    ? __instance.GetComponent<RaisedArcher>() : null;
                if (raised != null)
                {
                    raised.Fall();
                }
            }
        }

        // Its own shot's hit is set from its own numbers, and nothing else is touched.
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class ShotPatch
        {
            private static void Prefix(Character owner, HitData hitData)
            {
                if (owner == null || hitData == null)
                {
                    return;
                }
                var raised = owner.GetComponent<RaisedArcher>();
                if (raised != null)
                {
                    // Replaces all of the hit's damage, whatever the bow carried, with pure pierce
                    // read from the ZDO, while projectiles from any other owner keep their damage.
                    hitData.m_damage = new HitData.DamageTypes { m_pierce = raised.ShotDamage };
                }
            }
        }
    }
}

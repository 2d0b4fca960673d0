/*
 * Implements a thrown-knife ability whose hit marks the target and raises a bomber where it fell
 * if it dies while the mark lasts. Register builds the knife prefab once. Activate plays a
 * spear-throw attack through AbilityRelease and leaves the launch to Throw, which tags the HitData
 * with BossGear.SubjugationTag. The Character.Damage prefix recognises that tag and records a
 * Marked entry in the static Poisoned list. A Player.FixedUpdate postfix walks that list each
 * step, tracks each target's last position, expires old marks and raises bombers for targets that
 * died in time; Reset empties the list.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>A thrown dagger that poisons — and, if the target dies in that time, raises it as a bomber. The knife is cloned from the Bronze spear's projectile with
    /// Silver's knife drawn onto it, and flies straight, without gravity.</summary>
    internal sealed class Subjugation : Ability
    {
        /// <summary>
        /// Set by the constructor; Knife and MarkPatch depend on it.
        /// </summary>
        internal static Subjugation Instance;
        private const string ProjectilePrefab = "QUAVETO_SubjugationKnife";
        /// <summary>
        /// Holds the registered clone, or the spear's own projectile if cloning threw; it stays
        /// null until Register succeeds.
        /// </summary>
        private static GameObject _projectile;
        private ConfigEntry<float> _hit;
        private ConfigEntry<float> _poison;
        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _speed;

        /// <summary>The knife, registered on first use.</summary>
        internal static GameObject Knife
        {
            get
            {
                // Registers lazily; the result stays null if Instance is missing or Register
                // cannot find the spear.
                if (_projectile == null)
                {
                    Instance?.Register();
                }
                return _projectile;
            }
        }

        internal Subjugation() : base("Subjugation", "ability_subjugation")
        {
            Instance = this;
        }

        protected override float DefaultCost => 50f;
        protected override float DefaultEitrCost => 50f;
        protected override float DefaultHealthCost => 10f;
        protected override float DefaultCooldown => 30f;
        protected override float DefaultDamagePerRank => 10f;
        protected override string English => "Subjugation";
        protected override string Russian => "Подчинение";

        /// <summary>How long the poison lasts, in seconds.</summary>
        internal float PoisonSeconds => Mathf.Clamp(_seconds?.Value ?? 30f, 1f, 120f);

        /// <summary>Drops everything a new world must not inherit.</summary>
        internal static void Reset()
        {
            // Marks hold Character references, and clearing them also cancels every pending bomber
            // raise.
            Poisoned.Clear();
        }

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            // Pierce damage = combat power × this share, 1 by default.
            _hit = ConfigCategories.BindConfig(config, section, "SubjugationHitDamage", 1f,
                "EN: The knife's hit (pierce) as a share of the power. RU: Удар ножа (колющий) в долях силы.",
                true, order++, new AcceptableValueRange<float>(0f, 10f), null, null);
            // Poison damage = combat power × this share; with combat power 40, the default 2 gives
            // 80.
            _poison = ConfigCategories.BindConfig(config, section, "SubjugationPoison", 2f,
                "EN: Poison as a share of the power, dealt over SubjugationPoisonSeconds. RU: Яд в долях силы, наносится за SubjugationPoisonSeconds.",
                true, order++, new AcceptableValueRange<float>(0f, 20f), null, null);
            // Also the mark's lifetime in MarkPatch, read through PoisonSeconds.
            _seconds = ConfigCategories.BindConfig(config, section, "SubjugationPoisonSeconds", 30f,
                "EN: Seconds the poison lasts; a target that dies in that time rises as a bomber. RU: Сколько секунд действует яд; цель, умершая за это время, встаёт подрывником.",
                true, order++, new AcceptableValueRange<float>(1f, 120f), null, null);
            _speed = ConfigCategories.BindConfig(config, section, "SubjugationSpeed", 50f,
                "EN: Speed of the knife in meters per second; it flies straight, without gravity. RU: Скорость ножа в метрах в секунду; летит по прямой, без падения.",
                true, order++, new AcceptableValueRange<float>(10f, 200f), null, null);
        }

        /// <summary>The knife is the game's Bronze spear's projectile, cloned, with Silver's knife (the mesh and the materials) drawn onto the clone;
        /// if cloning fails, the spear's projectile is used as it is.</summary>
        internal override void Register()
        {
            // Runs once; later calls return at once after _projectile is set, and also while
            // PrefabManager is absent.
            if (_projectile != null || PrefabManager.Instance == null)
            {
                return;
            }
            GameObject spear = PrefabManager.Instance.GetPrefab("bronzespear_projectile");
            GameObject silver = PrefabManager.Instance.GetPrefab("KnifeSilver");
            // Without the spear nothing is registered and _projectile stays null, so Activate
            // returns false.
            if (spear == null)
            {
                return;
            }
            try
            {
                GameObject knife = PrefabManager.Instance.CreateClonedPrefab(ProjectilePrefab, spear);
                // Takes the first MeshFilter in Silver's hierarchy, including inactive children.
                MeshFilter source = silver != null ? silver.GetComponentInChildren<MeshFilter>(true) : null;
                MeshRenderer look = source != null ? source.GetComponent<MeshRenderer>() : null;
                // If Silver or its mesh or renderer is missing, the clone keeps the spear's own
                // look.
                if (knife != null && source != null && look != null)
                {
                    // Every mesh part of the clone gets the knife mesh and materials, so no part
                    // of the spear shows through.
                    foreach (MeshFilter filter in knife.GetComponentsInChildren<MeshFilter>(true))
                    {
                        filter.sharedMesh = source.sharedMesh;
                        MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                        if (renderer != null)
                        {
                            renderer.sharedMaterials = look.sharedMaterials;
                        }
                    }
                }
                if (knife != null)
                {
                    // If anything in this block throws, the catch falls back to the spear's
                    // projectile.
                    PrefabManager.Instance.AddPrefab(knife);
                    _projectile = knife;
                }
            }
            catch (Exception ex)
            {
                Shared.Log.LogWarning("QUAVETO: Subjugation's knife failed, the spear flies instead: " + ex.Message);
                _projectile = spear;
            }
        }

        /// <summary>The spear's throw is the template for the attack; the knife itself is launched by Throw once the attack releases.</summary>
        internal override bool Activate(Player player)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Retries in case an earlier Register returned early.
            if (_projectile == null)
            {
                Register();
            }
            // The attack template is built from the held weapon, so a weapon with an attack is
            // required.
            if (weapon?.m_shared?.m_attack == null || _projectile == null)
            {
                return false;
            }
            Attack attack = MeleeRunner.Template(weapon, "spear_throw", 1);
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackProjectile = _projectile;
            // With zero projectiles and consumeItem off, the attack neither fires a projectile of
            // its own nor uses up the weapon; Throw launches the only knife.
            attack.m_projectiles = 0;
            attack.m_projectileBursts = 1;
            attack.m_consumeItem = false;
            attack.m_useCharacterFacing = false;
            // Throw is passed as the release callback, with the weapon captured for the hit.
            return AbilityRelease.Start(player, attack, weapon, 1.2f, local => Throw(local, weapon), false);
        }

        private void Throw(Player player, ItemDrop.ItemData weapon)
        {
            // Example: tier power 40 × Power 1 gives combat 40, so with the defaults the knife
            // deals 40 pierce and 80 poison.
            float combat = Abilities.TierPower(player) * Power;
            HitData.DamageTypes damage = new HitData.DamageTypes();
            damage.m_pierce = combat * (_hit?.Value ?? 1f);
            damage.m_poison = combat * (_poison?.Value ?? 2f);
            // One skill factor scales pierce and poison together.
            damage.Modify(player.GetRandomSkillFactor(Skills.SkillType.Knives));
            HitData hit = AbilityHits.Make(player, damage, Skills.SkillType.Knives, 10f, weapon);
            // Marks the hit as the knife's, so MarkPatch can tell it apart.
            hit.m_hitType = BossGear.SubjugationTag;
            // Launch point at 1.6 m height, 0.6 m ahead and 0.25 m to the right of the player.
            Vector3 origin = player.transform.position + Vector3.up * 1.6f + player.transform.forward * 0.6f + player.transform.right * 0.25f;
            Vector3 direction = AbilityAim.Point(player, 100f) - origin;
            // An aim point within 2 m (squared distance 4) gives an unreliable direction, so the
            // camera's forward or the player's look direction is used instead.
            if (direction.sqrMagnitude < 4f)
            {
                direction = GameCamera.instance != null ? GameCamera.instance.transform.forward : player.GetLookDir();
            }
            direction.Normalize();
            GameObject knife = UnityEngine.Object.Instantiate(_projectile, origin, Quaternion.LookRotation(direction));
            Projectile projectile = knife.GetComponent<Projectile>();
            if (projectile == null)
            {
                // A clone without a Projectile component is destroyed rather than left in the
                // world.
                UnityEngine.Object.Destroy(knife);
                return;
            }
            // Zero gravity for a straight flight; the clone also drops the spear's item respawn
            // and spawn-on-hit, and cannot hit its owner.
            projectile.m_gravity = 0f;
            projectile.m_respawnItemOnHit = false;
            projectile.m_spawnOnHit = null;
            projectile.m_hitOwner = false;
            // At least 4 s of life, which covers 200 m at the default 50 m/s.
            projectile.m_ttl = Mathf.Max(projectile.m_ttl, 4f);
            // Velocity is the direction times the speed clamped to 10–200 m/s, and the hit passed
            // here carries the tag.
            projectile.Setup(player, direction * Mathf.Clamp(_speed?.Value ?? 50f, 10f, 200f), -1f, hit, weapon, null);
        }

        /// <summary>A struck enemy, the time its poison lasts and where it was seen.</summary>
        private sealed class Marked
        {
            internal Character Target;
            /// <summary>
            /// Time.time at which the mark expires.
            /// </summary>
            internal float Until;
            /// <summary>
            /// The target's position while alive; a bomber rises here, since the target may be gone
            /// after death.
            /// </summary>
            internal Vector3 Last;
        }

        private static readonly List<Marked> Poisoned = new List<Marked>();

        /// <summary>A knife that hits a non-player marks its target for the poison's time, replacing any earlier mark on it.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class MarkPatch
        {
            /// <summary>
            /// Runs first among Damage prefixes, so the tag is checked before others can change the
            /// hit.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only the local player's knife hits on non-players create marks.
                if (hit == null || hit.m_hitType != BossGear.SubjugationTag || Instance == null || hit.GetAttacker() != Player.m_localPlayer || __instance.IsPlayer())
                {
                    return;
                }
                // One mark per target: a new hit restarts its timer.
                Poisoned.RemoveAll(m => m.Target == __instance);
                Poisoned.Add(new Marked { Target = __instance, Until = Time.time + Instance.PoisonSeconds, Last = __instance.transform.position });
            }
        }

        /// <summary>Watches the marks: a marked target that died while the poison still ran raises a bomber where it was last seen, if the player is alive and near.</summary>
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class WatchPatch
        {
            private static void Postfix(Player __instance)
            {
                if (Poisoned.Count == 0 || __instance != Player.m_localPlayer)
                {
                    return;
                }
                for (int i = Poisoned.Count - 1; i >= 0; i--)
                {
                    Marked mark = Poisoned[i];
                    // Living targets only refresh their position, and their mark lapses once its
                    // time has passed.
                    if (mark.Target != null && !mark.Target.IsDead() && mark.Target.GetHealth() > 0f)
                    {
                        mark.Last = mark.Target.transform.position;
                        if (Time.time > mark.Until)
                        {
                            Poisoned.RemoveAt(i);
                        }
                        continue;
                    }
                    // A dead or destroyed target loses its mark either way. A bomber rises only if
                    // the death is seen before the time runs out, the player is alive and within
                    // 80 m, and RaiseBombers exists.
                    Poisoned.RemoveAt(i);
                    if (Time.time <= mark.Until && !__instance.IsDead() && Vector3.Distance(mark.Last, __instance.transform.position) < 80f && RaiseBombers.Instance != null)
                    {
                        // Power falls back to 1 if Instance is gone; the sense range is
                        // RaiseBombers' own rather than a per-cast value as in the rift.
                        RaiseBombers.Instance.Raise(__instance, mark.Last, Subjugation.Instance?.Power ?? 1f, RaiseBombers.Instance.Sense);
                    }
                }
            }
        }
    }
}

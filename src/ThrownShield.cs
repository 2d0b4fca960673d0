/*
 * Throws the shield from the left hand as a clone of an arrow projectile, then chains it from each
 * enemy it hits to the nearest enemy not yet hit. Activate checks the shield, scales the weapon's
 * damage and calls Launch. Launch sets up the projectile, attaches the taunt status to its hit and
 * records a Flight for it in a weak table. The OnHit postfix reads that Flight and launches the
 * next leg with one bounce fewer. Register must run before Activate, because Activate refuses
 * while the taunt effect does not exist.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // «Брошенный щит» (P__GP_Tank_ThrownShield): бросает щит в левой руке прямо,
    // он летит далеко, отскакивает в N других врагов и всех провоцирует — на
    // время провокации каждый бьёт только танка.
    internal sealed class ThrownShield : Ability
    {
        /// <summary>
        /// Set by the constructor so the static Harmony patches can reach the config-backed
        /// properties; each patch returns early while it is null.
        /// </summary>
        private static ThrownShield _instance;
        /// <summary>
        /// Created once in Register. Its name hash rides on every shield hit, and Activate refuses
        /// to throw while it is null.
        /// </summary>
        private static TauntEffect _taunt;
        /// <summary>
        /// Time.time before which PreparePatch skips its work; each run pushes it 2 s ahead.
        /// </summary>
        private static float _nextPrepare;

        internal ThrownShield() : base("ThrownShield", "ability_thrown_shield")
        {
            _instance = this;
        }

        protected override float DefaultCost => 40f;
        protected override float DefaultCooldown => 10f;
        protected override string English => "Thrown Shield";
        protected override string Russian => "Брошенный щит";

        /// <summary>
        /// Each property clamps the config value again to the same range as its binding, and falls
        /// back to the default while the entry is unbound. For example, a Range of 100 in the file
        /// gives 60.
        /// </summary>
        private float Range => Mathf.Clamp(_range?.Value ?? 20f, 5f, 60f);
        private float FlightSpeed => Mathf.Clamp(_speed?.Value ?? 30f, 10f, 80f);
        private int Bounces => Mathf.Clamp(_bounces?.Value ?? 2, 0, 6);
        private float BounceRange => Mathf.Clamp(_bounceRange?.Value ?? 10f, 2f, 30f);
        private float TauntSeconds => Mathf.Clamp(_tauntSeconds?.Value ?? 4f, 0.5f, 30f);

        private ConfigEntry<float> _range;
        private ConfigEntry<float> _speed;
        private ConfigEntry<int> _bounces;
        private ConfigEntry<float> _bounceRange;
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _tauntSeconds;
        private ConfigEntry<float> _towerScale;

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _range = ConfigCategories.BindConfig(config, section, "ThrownShieldRange", 20f,
                "EN: Meters the shield flies. RU: На сколько метров летит щит.",
                true, order++, new AcceptableValueRange<float>(5f, 60f));
            _speed = ConfigCategories.BindConfig(config, section, "ThrownShieldSpeed", 30f,
                "EN: Speed of the shield in meters a second. RU: Скорость щита в метрах в секунду.",
                true, order++, new AcceptableValueRange<float>(10f, 80f));
            _bounces = ConfigCategories.BindConfig(config, section, "ThrownShieldBounces", 2,
                "EN: Enemies the shield bounces into after the first. RU: В скольких врагов щит отскакивает после первого.",
                true, order++, new AcceptableValueRange<int>(0, 6));
            _bounceRange = ConfigCategories.BindConfig(config, section, "ThrownShieldBounceRange", 10f,
                "EN: Meters around a hit enemy the bounce looks for the next one. RU: В скольких метрах от задетого врага отскок ищет следующего.",
                true, order++, new AcceptableValueRange<float>(2f, 30f));
            _damage = ConfigCategories.BindConfig(config, section, "ThrownShieldDamage", 1f,
                "EN: Damage to each enemy as a share of a normal hit of the weapon in hand, grown like an ability blow. RU: Урон каждому врагу в долях обычного удара оружием в руке, растёт как удар способности.",
                true, order++, new AcceptableValueRange<float>(0f, 10f));
            // TauntSeconds is read only in Register, when the effect's m_ttl is set, and the
            // effect is created once; this is why the description says a restart is needed.
            _tauntSeconds = ConfigCategories.BindConfig(config, section, "ThrownShieldTauntSeconds", 4f,
                "EN: Seconds each hit enemy attacks only the tank. Takes effect after a restart. RU: Сколько секунд каждый задетый враг атакует только танка. Действует после перезапуска.",
                true, order++, new AcceptableValueRange<float>(0.5f, 30f));
            _towerScale = ConfigCategories.BindConfig(config, section, "ThrownShieldTowerScale", 0.6f,
                "EN: Size of a tower shield in flight (it would hide the view). RU: Размер башенного щита в полёте (иначе закроет обзор).",
                true, order++, new AcceptableValueRange<float>(0.2f, 1.5f));
        }

        // Статус, который получает задетый враг.
        internal override void Register()
        {
            // Makes Register idempotent: a later call keeps the first effect together with the
            // duration it was given.
            if (_taunt != null)
            {
                return;
            }

            _taunt = ScriptableObject.CreateInstance<TauntEffect>();
            _taunt.name = "SE_QUAVETO_TauntedShield";
            _taunt.m_name = "$se_quaveto_taunted_shield";
            _taunt.m_icon = Icon;
            _taunt.m_ttl = TauntSeconds;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_taunt, false));
        }

        private static ItemDrop.ItemData Shield(Player player)
        {
            // Returns the left-hand item only when its type is Shield; a null player, an empty
            // hand or any other item gives null.
            ItemDrop.ItemData left = player != null ? player.LeftItem : null;
            return left?.m_shared != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                ? left : null;
        }

        // Башенный щит крупнее: он заслонил бы игроку всё, даже в полёте.
        private float ScaleOf(ItemDrop.ItemData shield)
        {
            // A shield whose timed block bonus is at most 1 flies at the configured tower scale
            // (0.6 by default); any other shield flies at full size.
            return shield.m_shared.m_timedBlockBonus <= 1f
                ? Mathf.Clamp(_towerScale?.Value ?? 0.6f, 0.2f, 1.5f) : 1f;
        }

        /// <summary>
        /// Shows the same damage product Activate builds, with negative configured shares floored
        /// to 0. For example, a hit of 50 with an ability factor of 1.2, Power 1 and share 1 shows
        /// 60.
        /// </summary>
        internal override string Numbers(Player player)
        {
            if (Shield(player) == null)
            {
                return Levels.L("Take a shield in the left hand: it is what flies.",
                    "Возьмите щит в левую руку: летит он.");
            }
            // When TankNumbers.Hit fails, its reason text is shown instead of numbers.
            if (!TankNumbers.Hit(player, out ItemDrop.ItemData weapon, out float damage, out string why))
            {
                return why;
            }
            float dealt = damage * Abilities.AbilityFactor(player, weapon) * Power *
                          Mathf.Max(0f, _damage?.Value ?? 1f);
            return string.Format(
                Levels.L("Up to {0} m, then {1} more enemies within {2} m of each other: {3} to each, taunted {4} s.",
                    "До {0} м, затем ещё {1} врага в {2} м друг от друга: каждому {3}, провокация на {4} с."),
                Levels.Num(Range), Bounces, Levels.Num(BounceRange),
                TalentNumbers.N(dealt), Levels.Num(TauntSeconds));
        }

        /// <summary>
        /// Returns false without throwing when there is no left-hand shield (the player gets a
        /// center message), no arrow carrier prefab, no attack data on the current weapon, or no
        /// registered taunt.
        /// </summary>
        internal override bool Activate(Player player)
        {
            ItemDrop.ItemData shield = Shield(player);
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Носитель полёта — снаряд деревянной стрелы, иначе кремнёвой.
            GameObject carrier = ProjectileLooks.ProjectileOf("ArrowWood")
                              ?? ProjectileLooks.ProjectileOf("ArrowFlint");
            if (shield == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Levels.L("A shield is needed in the left hand.", "Нужен щит в левой руке."));
                return false;
            }
            if (carrier == null || weapon?.m_shared?.m_attack == null || _taunt == null)
            {
                return false;
            }

            // Prepares the shield's look before the launch, so the flight can be drawn as the
            // shield.
            ProjectileLooks.Prepare(shield.m_dropPrefab);
            HitData.DamageTypes damage = weapon.GetDamage();
            // Scales the weapon's damage by the attack multiplier, the ability factor, Power and
            // the configured share. With all of these at 1 except a factor of 1.5, every damage
            // type grows by half.
            damage.Modify(weapon.m_shared.m_attack.m_damageMultiplier *
                          Abilities.AbilityFactor(player, weapon) * Power *
                          Mathf.Max(0f, _damage?.Value ?? 1f));

            // Направление — куда смотрит камера, старт — от глаз, чуть впереди,
            // чтобы игрок не попал под собственный щит.
            Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Without a game camera, the player's look direction is used instead.
            Vector3 direction = camera != null ? camera.forward : player.GetLookDir();
            // Left starts at Bounces, so 2 bounces reach up to three enemies in all. The Hit set
            // is shared by every leg of the chain.
            Flight flight = new Flight
            {
                Left = Bounces,
                Hit = new HashSet<Character>(),
                Look = shield.m_dropPrefab,
                Scale = ScaleOf(shield),
                Damage = damage
            };
            // The first leg starts 0.8 m ahead of the eyes and flies the full Range.
            Launch(player, carrier, player.GetEyePoint() + direction * 0.8f, direction,
                Range, flight);
            AbilityFx.PlayList(shield.m_shared.m_blockEffect, player.GetCenterPoint(),
                player.transform.rotation);
            return true;
        }

        // Летит щит: клоном снаряда стрелы; его удары считаются навыком оружия
        // в руке, а без оружия — блоком.
        private void Launch(Player player, GameObject carrier, Vector3 start, Vector3 dir,
            float range, Flight flight)
        {
            // The carrier is cloned facing the flight direction. A clone without a Projectile
            // component is destroyed, and nothing flies.
            GameObject go = UnityEngine.Object.Instantiate(carrier, start,
                Quaternion.LookRotation(dir));
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Without a weapon, the skill falls back to Blocking.
            HitData hit = AbilityHits.Make(player, flight.Damage,
                weapon?.m_shared?.m_skillType ?? Skills.SkillType.Blocking, 30f, weapon);
            // Таунт приклеивается к удару: задетый враг его получает.
            hit.m_statusEffectHash = _taunt.NameHash();
            // The clone drops no item and does not stay stuck in whatever it hits.
            projectile.m_respawnItemOnHit = false;
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;

            // The flag is cleared in finally, so it cannot stay set if Setup throws.
            ArmedBolt.SpawningChild = true;
            try
            {
                // The velocity is the normalized direction times FlightSpeed.
                projectile.Setup(player, dir.normalized * FlightSpeed, -1f, hit, weapon, null);
            }
            finally
            {
                ArmedBolt.SpawningChild = false;
            }

            // These are assigned after Setup, so they override whatever Setup set. With no gravity
            // the flight is straight, and its lifetime equals range over speed: 20 m at 30 m/s
            // lasts about 0.67 s.
            projectile.m_gravity = 0f;
            projectile.m_ttl = range / FlightSpeed;
            // Widens the hit ray to at least 0.4 m.
            projectile.m_rayRadius = Mathf.Max(projectile.m_rayRadius, 0.4f);
            if (flight.Look != null)
            {
                ProjectileLooks.Set(projectile, flight.Look, flight.Scale);
            }

            // Records the flight so HitPatch can recognise this projectile.
            Flights.Add(projectile, flight);
        }

        // Состояние полёта: сколько врагов ещё впереди, кого уже задел, и чем
        // рисовать следующий щит.
        private sealed class Flight
        {
            /// <summary>
            /// Left is the number of bounces still allowed after this leg, and Hit is shared by
            /// reference along the chain. Done marks that this leg's first OnHit has been handled.
            /// </summary>
            public int Left;
            public HashSet<Character> Hit;
            public GameObject Look;
            public float Scale;
            public HitData.DamageTypes Damage;
            public bool Done;
        }

        /// <summary>
        /// Keyed weakly by projectile, so an entry goes away with its projectile without explicit
        /// removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, Flight> Flights =
            new ConditionalWeakTable<Projectile, Flight>();

        // ----- Отскок -----

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class HitPatch
        {
            /// <summary>
            /// Done is set before any other check, so only the first OnHit of each leg counts, even
            /// when that hit is water or not a character. Only the local owner's shield bounces.
            /// With Bounces 2, leg 1 (Left 2) hits A, leg 2 (Left 1) hits B, leg 3 (Left 0) hits C,
            /// and the chain stops. Any exception is logged as a warning and not rethrown.
            /// </summary>
            private static void Postfix(Projectile __instance, Collider collider, bool water)
            {
                if (__instance == null || !Flights.TryGetValue(__instance, out Flight flight) || flight.Done)
                {
                    return;
                }
                flight.Done = true;

                // Water hits and missing colliders give no target, and the chain ends there.
                Character target = !water && collider != null
                    ? collider.GetComponentInParent<Character>() : null;
                Player player = TalentBolts.OwnerOf(__instance) as Player;
                if (target == null || player == null || player != Player.m_localPlayer || _instance == null)
                {
                    return;
                }

                // Adds the target before the Left check, so an enemy hit on the last leg is still
                // recorded in the shared set.
                flight.Hit.Add(target);
                if (flight.Left <= 0)
                {
                    return;
                }
                try
                {
                    Vector3 point = target.GetCenterPoint();
                    Character next = null;
                    float nearest = float.MaxValue;
                    // Picks the nearest enemy within BounceRange of the hit enemy's center that is
                    // not yet in the Hit set, comparing squared distances.
                    foreach (Character enemy in AbilityHits.EnemiesAround(player, point,
                        _instance.BounceRange))
                    {
                        float sqr = (enemy.GetCenterPoint() - point).sqrMagnitude;
                        if (!flight.Hit.Contains(enemy) && sqr < nearest)
                        {
                            nearest = sqr;
                            next = enemy;
                        }
                    }
                    if (next == null)
                    {
                        return;
                    }

                    // The next leg is cloned from the scene prefab whose name matches this
                    // projectile; without a scene or a match, the chain ends.
                    GameObject prefab = ZNetScene.instance != null
                        ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(__instance.gameObject)) : null;
                    if (prefab == null)
                    {
                        return;
                    }

                    // The onward flight copies the look, the scale, the damage and the same Hit
                    // set, with one bounce fewer.
                    Vector3 dir = (next.GetCenterPoint() - point).normalized;
                    Flight onward = new Flight
                    {
                        Left = flight.Left - 1,
                        Hit = flight.Hit,
                        Look = flight.Look,
                        Scale = flight.Scale,
                        Damage = flight.Damage
                    };
                    // Starts the next leg just outside the hit enemy's radius, 0.5 m beyond it,
                    // and gives it BounceRange + 2 m, so an enemy at the edge of the search can
                    // still be reached.
                    _instance.Launch(player, prefab, point + dir * (target.GetRadius() + 0.5f),
                        dir, _instance.BounceRange + 2f, onward);
                }
                catch (Exception e)
                {
                    Shared.Log.LogWarning("QUAVETO: Thrown Shield bounce failed: " + e.Message);
                }
            }
        }

        // Щит в руке готовится заранее — тогда первый бросок уже выглядит как
        // он, а не как стрела.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class PreparePatch
        {
            /// <summary>
            /// Runs at most once every 2 s for the local player, and only when the ability is
            /// learned. Prepare gets null when no shield is in the left hand.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < _nextPrepare || _instance == null)
                {
                    return;
                }
                _nextPrepare = Time.time + 2f;
                if (ClassTalents.Learned(_instance))
                {
                    ProjectileLooks.Prepare(Shield(__instance)?.m_dropPrefab);
                }
            }
        }
    }
}

/*
 * Throws a bomb projectile borrowed from a donor item, adds fireball hit effects and a spark
 * burst, and gives it blunt and fire damage taken from the current weapon's damage. Activate
 * builds a projectile attack from the weapon and hands it to AbilityRelease, whose callback Throw
 * spawns and sets up the projectile. A hit that carries fire gets a special hit type. The
 * RPC_Damage prefix turns it back into a player hit and raises a static flag for that call, and
 * the SE_Burning prefix uses the flag to set the burn length and tick. Numbers repeats the damage
 * formula for the tooltip.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // "Огненная граната": бросок снаряда бомбы с эффектами огненного шара и огненными искрами —
    // дробящий урон и огонь всем врагам в радиусе. Огонь гранаты горит заданное число секунд
    // с тиком раз в секунду.
    internal sealed class FireBomb : Ability
    {
        // Огненная часть бомбы несёт этот тип удара; патч на Character.RPC_Damage подменяет его
        // на обычный удар игрока и включает горение по правилам гранаты.
        internal const HitData.HitType BombTag = (HitData.HitType)218;
        /// <summary>
        /// Set by the constructor so the static patch classes can read the burn-seconds setting;
        /// the last instance built wins.
        /// </summary>
        private static FireBomb _instance;
        /// <summary>
        /// True only from a tagged hit's RPC_Damage prefix until that call's finalizer, so
        /// BurnPatch acts only on burns started inside that call.
        /// </summary>
        private static bool _burning;
        /// <summary>
        /// Cached donor projectile. It stays null until a lookup succeeds, so a failed lookup is
        /// retried on the next use.
        /// </summary>
        private GameObject _projectile;
        /// <summary>
        /// Fireball hit effects, fetched on the first throw and then reused.
        /// </summary>
        private EffectList _blast;
        /// <summary>
        /// Each setting is null until BindExtra runs, which is why every read below falls back with
        /// ?? to the default.
        /// </summary>
        private ConfigEntry<float> _speed;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _blastShare;
        private ConfigEntry<float> _fireShare;
        private ConfigEntry<float> _burnSeconds;
        private ConfigEntry<int> _sparksMin;
        private ConfigEntry<int> _sparksMax;
        private ConfigEntry<float> _sparksRadius;
        private ConfigEntry<float> _sparksSpeed;
        // Предметы-доноры снаряда и анимации броска, по порядку.
        private static readonly string[] Donors = { "BombBile", "BombOoze" };
        /// <summary>
        /// Fallback animation, kept when no donor is found or the donor names none.
        /// </summary>
        private string _throwAnimation = "throw_bomb";

        internal FireBomb() : base("FireBomb", "ability_fire_bomb")
        {
            _instance = this;
        }

        protected override float DefaultCost => 50f;
        protected override float DefaultCooldown => 15f;
        protected override string English => "Fire Grenade";
        protected override string Russian => "Огненная граната";

        // Урон броска считают так же, как болт: урон и множители оружия, способная сила.
        internal override string Numbers(Player player)
        {
            if (!TalentNumbers.Shot(player, out ItemDrop.ItemData weapon, out float armor, out string early)) return early;
            // Same formula as in Throw, so the tooltip matches the real hit. For example, 100
            // combat damage × 1.2 factor × 1 power = 120, which shows as 36 blunt at share 0.3 and
            // 60 fire at share 0.5.
            float damage = Abilities.CombatDamage(weapon.GetDamage()) * Abilities.AbilityFactor(player, weapon) * Power;
            // The clamps repeat the configured ranges, so an out-of-range value in the file still
            // shows within bounds.
            return string.Format(
                Levels.L("Every enemy within {0} m of the burst: {1} blunt + {2} fire over {3} s.",
                    "Все враги в {0} м от взрыва: {1} дробящим + {2} огнём за {3} с."),
                Levels.Num(Mathf.Clamp(_radius?.Value ?? 4f, 1f, 15f)),
                TalentNumbers.N(damage * Mathf.Max(0f, _blastShare?.Value ?? 0.3f)),
                TalentNumbers.N(damage * Mathf.Max(0f, _fireShare?.Value ?? 0.5f)),
                Levels.Num(Mathf.Clamp(_burnSeconds?.Value ?? 4f, 1f, 30f)));
        }

        /// <summary>
        /// order is bumped once per entry, so the settings keep this order in the section.
        /// </summary>
        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _speed = ConfigCategories.BindConfig(config, section, "FireBombSpeed", 22f,
                "EN: Speed of the throw in meters a second (about 20 m away on flat ground). RU: Скорость броска в метрах в секунду (около 20 м по ровному месту).", true, order++, new AcceptableValueRange<float>(5f, 60f));
            _radius = ConfigCategories.BindConfig(config, section, "FireBombRadius", 4f, "EN: Radius of the burst in meters. RU: Радиус взрыва в метрах.", true, order++, new AcceptableValueRange<float>(1f, 15f));
            _blastShare = ConfigCategories.BindConfig(config, section, "FireBombBlast", 0.3f,
                "EN: Blunt damage of the burst as a share of the crossbow's damage (as an ability bolt hits). RU: Дробящий урон взрыва в долях урона арбалета (как бьёт болт способности).",
                true, order++, new AcceptableValueRange<float>(0f, 5f));
            _fireShare = ConfigCategories.BindConfig(config, section, "FireBombFire", 0.5f,
                "EN: Fire of the burst as a share of the crossbow's damage, burned over FireBombBurnSeconds. RU: Огонь взрыва в долях урона арбалета, сгорает за FireBombBurnSeconds.",
                true, order++, new AcceptableValueRange<float>(0f, 5f));
            _burnSeconds = ConfigCategories.BindConfig(config, section, "FireBombBurnSeconds", 4f, "EN: Seconds the enemies burn. RU: Сколько секунд горят враги.", true, order++, new AcceptableValueRange<float>(1f, 30f));
            Shared.ForceOnce(_blastShare, 0.3f, "2.0.66");
            Shared.ForceOnce(_fireShare, 0.5f, "2.0.66");

            // Искры взрыва: число, разлёт и скорость.
            _sparksMin = ConfigCategories.BindConfig(config, section, "FireBombSparksMin", 4,
                "EN: Fewest fire sparks the burst flings up and around (as the Explosive creature's blast: they set things on fire only in the Ashlands or with the world's fire key). RU: Наименьшее число искр огня, которые взрыв подбрасывает вверх и вокруг (как у взрыва Взрывоопасного: поджигают только в Пепельных землях или с мировым ключом огня).", true, order++, new AcceptableValueRange<int>(0, 50));
            _sparksMax = ConfigCategories.BindConfig(config, section, "FireBombSparksMax", 6,
                "EN: Most fire sparks of the burst; 0 with FireBombSparksMin 0 = none. RU: Наибольшее число искр взрыва; 0 вместе с FireBombSparksMin 0 — без искр.", true, order++, new AcceptableValueRange<int>(0, 50));
            _sparksRadius = ConfigCategories.BindConfig(config, section, "FireBombSparksRadius", 7f,
                "EN: The sparks land within this many meters of the burst. RU: Искры падают в пределах стольких метров от взрыва.", true, order++, new AcceptableValueRange<float>(1f, 40f));
            _sparksSpeed = ConfigCategories.BindConfig(config, section, "FireBombSparksSpeedPercent", 70f,
                "EN: How fast the sparks fly, percent of the game's own (the paths stay). RU: Как быстро летят искры, в процентах от игровых (путь тот же).", true, order++, new AcceptableValueRange<float>(10f, 200f));
            // Дефолты искр возвращаются один раз с версией 2.0.67.
            Shared.ForceOnce(_sparksMin, 4, "2.0.67");
            Shared.ForceOnce(_sparksMax, 6, "2.0.67");
            Shared.ForceOnce(_sparksRadius, 7f, "2.0.67");
        }

        // Снаряд и анимация броска — у первой подходящей бомбы-донора. Поиск при первом
        // использовании: ObjectDB к этому моменту готов.
        private GameObject BombPrefab()
        {
            // When ObjectDB is not ready, this returns null without caching the failure.
            if (_projectile != null || ObjectDB.instance == null) return _projectile;
            foreach (string key in Donors)
            {
                var item = ObjectDB.instance.GetItemPrefab(key);
                // Any missing link in this chain yields null, and that donor is skipped.
                GameObject projectile = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
                // Throw needs a Projectile component on the spawned object, so donors without one
                // are rejected here.
                if (projectile == null || projectile.GetComponent<Projectile>() == null) continue;
                _projectile = projectile;
                // The animation comes from the same donor as the projectile; an empty name keeps
                // the fallback.
                string animation = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation;
                if (!string.IsNullOrEmpty(animation)) _throwAnimation = animation;
                // The first donor that passes wins, in the order of Donors.
                break;
            }
            return _projectile;
        }

        // Бросок по шаблону атаки оружия с анимацией бомбы; сам снаряд запускает Throw.
        internal override bool Activate(Player player)
        {
            GameObject prefab = BombPrefab();
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Fails without starting anything when no donor was found or the current weapon has no
            // attack.
            if (prefab == null || weapon?.m_shared?.m_attack == null) return false;

            Attack throwing = MeleeRunner.Template(weapon, _throwAnimation, 1);
            throwing.m_attackType = Attack.AttackType.Projectile;
            throwing.m_attackProjectile = prefab;
            throwing.m_projectiles = 0;
            throwing.m_projectileBursts = 1;
            // The throw does not consume the weapon item.
            throwing.m_consumeItem = false;
            throwing.m_useCharacterFacing = false;
            // The callback captures prefab and weapon from activation time, so Throw uses them
            // even if the player switches weapons before release.
            return AbilityRelease.Start(player, throwing, weapon, 1f, p => Throw(p, prefab, weapon), true);
        }

        private void Throw(Player player, GameObject prefab, ItemDrop.ItemData weapon)
        {
            float shot = Abilities.CombatDamage(weapon.GetDamage()) * Abilities.AbilityFactor(player, weapon) * Power;
            Transform aim = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Aims along the camera when one exists, otherwise along the player's look direction.
            Vector3 direction = aim != null ? aim.forward : player.GetLookDir();
            // Spawns 0.8 m ahead of the eyes.
            Vector3 point = player.GetEyePoint() + direction * 0.8f;

            // GetComponent cannot return null here, because BombPrefab only caches prefabs that
            // have a Projectile.
            var projectile = UnityEngine.Object.Instantiate(prefab, point, Quaternion.LookRotation(direction))
                .GetComponent<Projectile>();
            projectile.m_spawnOnHit = null;
            // Без порождений при попадании.
            projectile.m_randomSpawnOnHit.Clear();
            projectile.m_onlySpawnedProjectilesDealDamage = false;
            projectile.m_respawnItemOnHit = false;
            // Burst radius, clamped to the same 1–15 m as the setting.
            projectile.m_aoe = Mathf.Clamp(_radius?.Value ?? 4f, 1f, 15f);
            // Взрыв не задевает постройки.
            projectile.m_aoeSkipWearNTear = true;
            // Взрыв не задевает своих и бросившего.
            projectile.m_noDamageFriendly = true;
            projectile.m_hitOwner = false;
            projectile.m_hitFriendly = false;

            // Эффекты попадания огненного шара — поверх эффектов снаряда.
            if (_blast == null) _blast = ArmedBolt.HitEffectsOf("StaffFireball");
            // The donor's own hit effects stay and the fireball's are added to them.
            projectile.m_hitEffects = ArmedBolt.Merge(projectile.m_hitEffects, _blast);

            // Искры взрыва (настройки читаются при каждом броске).
            int sparksMin = _sparksMin?.Value ?? 4;
            int sparksMax = _sparksMax?.Value ?? 6;
            float sparksRadius = Mathf.Clamp(_sparksRadius?.Value ?? 7f, 1f, 40f);
            float sparksSpeed = _sparksSpeed?.Value ?? 70f;
            projectile.m_onHit += (_, hitPoint, water) =>
            {
                // No sparks when the projectile lands in water.
                if (!water) Sparks.Throw(hitPoint, sparksMin, sparksMax, sparksRadius, sparksSpeed, 12f, 78f);
            };

            // Урон: дробящий и огонь — доли урона арбалета; скорость броска своя.
            var types = new HitData.DamageTypes
            {
                m_blunt = shot * Mathf.Max(0f, _blastShare?.Value ?? 0.3f),
                m_fire = shot * Mathf.Max(0f, _fireShare?.Value ?? 0.5f)
            };
            // The hit is built from the player, these damage types, the crossbow skill and the
            // weapon.
            HitData hit = AbilityHits.Make(player, types, Skills.SkillType.Crossbows, 30f, weapon);
            // С огнём удар несёт тег бомбы, без огня — обычный удар игрока.
            hit.m_hitType = types.m_fire > 0f ? BombTag : HitData.HitType.PlayerHit;
            // Throw speed, clamped to the setting's 5–60 m/s.
            float speed = Mathf.Clamp(_speed?.Value ?? 22f, 5f, 60f);
            ArmedBolt.SpawningChild = true;
            // Velocity is the aim direction times speed plus 2 m/s upward. For example, a level
            // throw at 22 m/s leaves slightly upward. The finally block resets SpawningChild even
            // if Setup throws.
            try { projectile.Setup(player, direction * speed + Vector3.up * 2f, -1f, hit, weapon, null); }
            finally { ArmedBolt.SpawningChild = false; }
        }

        // Удар с тегом бомбы становится обычным ударом игрока, а огонь этого удара горит по
        // правилам гранаты.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TagPatch
        {
            private static void Prefix(HitData hit)
            {
                // Only hits carrying the bomb type are changed; every other hit passes through
                // untouched.
                if (hit != null && hit.m_hitType == BombTag)
                {
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    // Raised before the game handles the damage, so any fire status added during
                    // this call sees it.
                    _burning = true;
                }
            }

            /// <summary>
            /// Runs after every RPC_Damage call, including failed ones, so the flag never carries
            /// over to later damage.
            /// </summary>
            private static void Finalizer() => _burning = false;
        }

        // Горение от гранаты: тик раз в секунду, длительность из настроек. Больше ничьего огня
        // патч не касается.
        [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddFireDamage))]
        private static class BurnPatch
        {
            /// <summary>
            /// Outside a tagged damage call this does nothing, so other fire keeps the game's own
            /// tick and length.
            /// </summary>
            private static void Prefix(SE_Burning __instance)
            {
                if (!_burning || _instance == null) return;
                __instance.m_damageInterval = 1f;
                // A 1 s interval with the configured length, clamped to 1–30 s, so the default 4 s
                // gives four ticks.
                __instance.m_ttl = Mathf.Clamp(_instance._burnSeconds?.Value ?? 4f, 1f, 30f);
            }
        }
    }
}

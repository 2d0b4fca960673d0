/*
 * Throws a volley of the wielder's spears in three stages that share static state. Activate picks
 * a projectile prefab, starts a projectile-type throw with no projectiles of its own through
 * MeleeRunner, and arms the static fields for three seconds. When that weapon's attack triggers
 * while still armed and running, ReleasePatch disarms and calls Release, which queues one Pending
 * spear per count, spaced by the interval, each with its own HitData. ThrowPatch then spawns the
 * due entries for the local player on FixedUpdate, each flying straight at the configured speed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// "Spear Volley": a throw that launches the wielder's own spears one after the other; they
    /// fly straight, without gravity, each one a hit of its own.
    /// </summary>
    internal sealed class SpearVolley : Ability
    {
        /// <summary>The ability whose attack is on its way out, for the throw's own swings to join.</summary>
        private static SpearVolley _armed;
        /// <summary>
        /// Time after which a trigger of the armed weapon no longer releases a volley.
        /// </summary>
        private static float _armedUntil;
        /// <summary>
        /// The weapon whose trigger releases the volley; Release also takes the spears' damage and
        /// skill from it.
        /// </summary>
        private static ItemDrop.ItemData _armedWeapon;
        private static GameObject _armedPrefab;
        private ConfigEntry<int> _count;
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _interval;
        private ConfigEntry<float> _speed;
        private ConfigEntry<float> _poisonPerRank;

        internal SpearVolley() : base("SpearVolley", "ability_spear_volley") { }

        protected override float DefaultCost => 50f;

        protected override float DefaultCooldown => 15f;

        protected override int DefaultCharges => 2;

        protected override int DefaultChargeLevels => 3;

        protected override string English => "Spear Volley";

        protected override string Russian => "Град копий";

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            // Release clamps this to the same 1..8 range when it reads it.
            _count = ConfigCategories.BindConfig(config, section, "SpearVolleySpears", 3,
                "EN: Spears thrown at once. RU: Сколько копий бросается за раз.", true,
                order++,
                new AcceptableValueRange<int>(1, 8));
            _damage = ConfigCategories.BindConfig(config, section, "SpearVolleyDamage", 1f,
                "EN: Damage of each spear as a share of a normal hit. RU: Урон каждого копья в долях обычного удара.", true,
                order++,
                new AcceptableValueRange<float>(0.1f, 5f));
            _interval = ConfigCategories.BindConfig(config, section, "SpearVolleyInterval", 0.2f,
                "EN: Seconds between two spears of the volley. RU: Через сколько секунд вылетает следующее копьё.", true,
                order++,
                new AcceptableValueRange<float>(0.05f, 2f));
            _speed = ConfigCategories.BindConfig(config, section, "SpearVolleySpeed", 60f,
                "EN: Speed of the spears in meters per second; they fly straight, without gravity. " +
                "A thrown spear flies at about 30 and drops. RU: Скорость копий в метрах в секунду; " +
                "они летят по прямой, без падения. Обычное брошенное копьё летит примерно на 30 и падает.",
                true,
                order++,
                new AcceptableValueRange<float>(10f, 200f));
            _poisonPerRank = BindPerRank(config, section, ref order, "PoisonChancePerRank", 5f,
                "each spear has this many percent more chance to poison, only while the passive Venom Strike is open and the amulet worn (a dose of its PassivePoisonOverTime and PassivePoisonSeconds; doses add up to PassivePoisonMaxSeconds).",
                "у каждого копья на столько процентов больше шанс отравить, только пока открыта пассивка «Ядовитый удар» и надет амулет (доза как у неё: PassivePoisonOverTime и PassivePoisonSeconds; дозы складываются до PassivePoisonMaxSeconds).",
                100f);
        }

        /// <summary>
        /// Shows the chance at a given upgrade level; e.g. 5 percent a rank at level 3 reads 15%.
        /// </summary>
        protected override void UpgradeParts(List<string> parts, int level) =>
            parts.Add(string.Format(Levels.L("{0}% poison chance per spear (with the passive)",
                "{0}% шанс яда у копья (с пассивкой)"), Levels.Num((_poisonPerRank?.Value ?? 5f) * level)));

        internal override bool Activate(Player player)
        {
            var weapon = player.GetCurrentWeapon();
            // What the wielder's own spear throws: its secondary's projectile, else the bronze spear's.
            GameObject prefab = weapon?.m_shared?.m_secondaryAttack?.m_attackProjectile;
            // If the secondary throws nothing usable (no Projectile component), the bronze spear's
            // projectile from Jotunn's PrefabManager is used instead.
            if (prefab == null || prefab.GetComponent<Projectile>() == null)
            {
                prefab = Jotunn.Managers.PrefabManager.Instance?.GetPrefab("bronzespear_projectile");
            }
            // Fails without a primary attack, or when even the fallback prefab is missing or not a
            // projectile.
            if (weapon?.m_shared?.m_attack == null || prefab == null || prefab.GetComponent<Projectile>() == null)
            {
                return false;
            }

            Attack attack = MeleeRunner.Template(weapon, "spear_throw", 1);
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackProjectile = prefab;
            attack.m_projectiles = 0;                  // the projectiles below are the throws' own
            attack.m_projectileBursts = 1;
            // No item is consumed by the throw.
            attack.m_consumeItem = false;
            attack.m_useCharacterFacing = false;

            // Spears still waiting from an earlier volley are dropped before a new one is armed.
            Queue.Clear();
            _armed = this;
            // The throw's trigger must come within three seconds of activation to release the
            // spears.
            _armedUntil = Time.time + 3f;
            _armedWeapon = weapon;
            _armedPrefab = prefab;
            if (MeleeRunner.Start(player, attack, 1, 1f, false))
            {
                return true;
            }
            // A throw that didn't start is disarmed, so a later trigger of the same weapon
            // releases nothing.
            _armed = null;
            return false;
        }

        /// <summary>
        /// Queues the volley's spears, one every interval, each with its own hit (see ReleasePatch).
        /// </summary>
        private void Release(Player player)
        {
            // Relies on the fields Activate set; ReleasePatch calls this only while the throw is
            // armed and running.
            var weapon = _armedWeapon;
            int count = Mathf.Clamp(_count?.Value ?? 3, 1, 8);
            float interval = Mathf.Clamp(_interval?.Value ?? 0.2f, 0.05f, 2f);
            float speed = Mathf.Clamp(_speed?.Value ?? 60f, 10f, 200f);
            HitData.DamageTypes damages = weapon.GetDamage();
            // The weapon's damage, scaled once for the whole volley by the primary attack's
            // multiplier, the share, the ability factor and Power; e.g. 1 × 1 × 1.2 × 1 gives 1.2
            // times the weapon's damage.
            damages.Modify(weapon.m_shared.m_attack.m_damageMultiplier * (_damage?.Value ?? 1f) * Abilities.AbilityFactor(player, weapon) * Power);

            for (int i = 0; i < count; i++)
            {
                HitData.DamageTypes perSpear = damages;
                // Each spear rolls its own skill factor.
                perSpear.Modify(player.GetRandomSkillFactor(weapon.m_shared.m_skillType));
                HitData hit = AbilityHits.Make(player, perSpear, weapon.m_shared.m_skillType, weapon.m_shared.m_attackForce, weapon);
                hit.m_backstabBonus = weapon.m_shared.m_backstabBonus;

                // A spear may carry a dose of the Venom Strike passive's poison.
                float poisonShare = PerRank(_poisonPerRank, 5f);
                // poisonShare is a percent compared with a random 0..100, so 15 poisons about 15
                // spears in 100, and only while Venom Strike is active for the player.
                if (poisonShare > 0f && PoisonStrike.Instance != null && PoisonStrike.Instance.ActiveFor(player) &&
                    UnityEngine.Random.value * 100f < poisonShare)
                {
                    PoisonStrike.Instance.VolleyDose(weapon, hit);
                }

                // Spear i is due i intervals from now; e.g. 3 spears at 0.2 s are due at 0, 0.2
                // and 0.4 s, the first on the next FixedUpdate.
                Queue.Add(new Pending { At = Time.time + i * interval, Prefab = _armedPrefab, Hit = hit, Weapon = weapon, Speed = speed });
            }
        }

        /// <summary>
        /// Release fills this in time order, so ThrowPatch only needs to look at the front entry.
        /// </summary>
        private static readonly List<Pending> Queue = new List<Pending>();

        private sealed class Pending
        {
            internal float At;
            internal GameObject Prefab;
            internal HitData Hit;
            internal ItemDrop.ItemData Weapon;
            internal float Speed;
        }

        /// <summary>
        /// Releases the volley when the armed attack triggers, while the armed throw is running.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class ReleasePatch
        {
            private static void Postfix(Attack __instance)
            {
                var ability = _armed;
                // Triggers are ignored when nothing is armed, after the deadline, or when they
                // come from a different weapon.
                if (ability == null || Time.time > _armedUntil || __instance.GetWeapon() != _armedWeapon)
                {
                    return;
                }
                var player = Player.m_localPlayer;
                // Disarmed before releasing, so one trigger releases at most one volley.
                _armed = null;
                // The volley is released only if MeleeRunner still runs the armed weapon's throw.
                if (player != null && MeleeRunner.IsRunning(player, _armedWeapon))
                {
                    ability.Release(player);
                }
            }
        }

        private static void Throw(Player player, Pending p)
        {
            // Spawns 1.6 m up, 0.6 m ahead and 0.25 m to the right of the player's position.
            var position = player.transform.position + Vector3.up * 1.6f + player.transform.forward * 0.6f + player.transform.right * 0.25f;
            var at = AbilityAim.Point(player, 150f);
            var direction = at - position;
            // An aim point within 2 m (squared length under 4) gives a poor direction, so the
            // camera's forward, or else the player's look direction, is used instead.
            if (direction.sqrMagnitude < 4f)
            {
                direction = GameCamera.instance != null ? GameCamera.instance.transform.forward : player.GetLookDir();
            }
            direction.Normalize();

            GameObject go = UnityEngine.Object.Instantiate(p.Prefab, position, Quaternion.LookRotation(direction));
            Projectile projectile = go.GetComponent<Projectile>();
            // A prefab without a Projectile is destroyed again and that spear is skipped.
            if (projectile == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }

            projectile.m_gravity = 0f;                 // straight lines: no falling spears in front of the player
            projectile.m_respawnItemOnHit = false;     // nothing dropped from thin air
            projectile.m_hitOwner = false;
            // At least six seconds of flight; at 60 m/s that is up to 360 m.
            projectile.m_ttl = Mathf.Max(projectile.m_ttl, 6f);

            projectile.Setup(player, direction * p.Speed, -1f, p.Hit, p.Weapon, null);
            p.Weapon?.m_shared?.m_triggerEffect?.Create(position, Quaternion.LookRotation(direction));
        }

        /// <summary>Throws the queued spears of the local player as their time comes.</summary>
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class ThrowPatch
        {
            private static void Postfix(Player __instance)
            {
                if (Queue.Count == 0 || __instance != Player.m_localPlayer)
                {
                    return;
                }
                // A dead player, or a front entry due more than five seconds ahead, empties the
                // whole queue.
                if (__instance.IsDead() || Queue[0].At > Time.time + 5f)
                {
                    Queue.Clear();
                    return;
                }
                // Throws every due spear, so a late tick can release several at once.
                while (Queue.Count > 0 && Queue[0].At <= Time.time)
                {
                    var pending = Queue[0];
                    Queue.RemoveAt(0);
                    // The entry is already removed, so a throw that fails is logged and not
                    // retried, and the remaining spears still go.
                    try
                    {
                        Throw(__instance, pending);
                    }
                    catch (Exception exception)
                    {
                        Shared.Log.LogWarning("QUAVETO: spear volley throw failed: " + exception.Message);
                    }
                }
            }
        }
    }
}

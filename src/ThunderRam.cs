/*
 * Dashes the player straight ahead, hits the first enemy met with weapon damage plus lightning,
 * and shoves the enemies around it. The dash state is static: one player, one direction, an end
 * time, and the saved run speed. So only one dash can run at a time. Activate fills this state and
 * raises the run speed. The fixed-update hook moves the body each physics tick, and the controls
 * hook holds the inputs, until Push times out or finds an enemy. Push then calls Stop, which
 * restores the speed, and calls Strike. Bosses and chieftains get a half-speed status effect
 * instead of a stagger or push.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // A dash straight ahead: the first enemy on the way takes the weapon in hand's damage with lightning
    // on top, and the enemies around it are thrown back. The dash drives the body's Rigidbody, forces
    // run for its length and starts only on the ground; it ends at the first enemy or when time is up.
    internal sealed class ThunderRam : Ability
    {
        /// <summary>
        /// The Harmony hooks are static and reach the instance's configured values through this
        /// field.
        /// </summary>
        internal ThunderRam() : base("ThunderRam", "ability_thunder_ram") => _instance = this;

        protected override float DefaultCost => 40f;
        protected override float DefaultCooldown => 10f;
        protected override string English => "Thunder Ram";
        protected override string Russian => "Громовой таран";

        private static ThunderRam _instance;
        /// <summary>
        /// This is non-null exactly while a dash runs. Activate, IsArmed, and both patches key off
        /// it.
        /// </summary>
        private static Player _player;
        private static Vector3 _dir;
        /// <summary>
        /// The dash ends at this Time.time value. Its length in time is Distance / Speed.
        /// </summary>
        private static float _until;
        /// <summary>
        /// Holds the player's run speed from before the dash, so Stop can put it back.
        /// </summary>
        private static float _savedRun;

        /// <summary>
        /// These clamps match the config ranges. The defaults apply until BindExtra has bound the
        /// entries.
        /// </summary>
        private float Distance => Mathf.Clamp(_distance?.Value ?? 8f, 2f, 20f);
        private float Speed => Mathf.Clamp(_speed?.Value ?? 16f, 4f, 40f);

        private ConfigEntry<float> _distance;
        private ConfigEntry<float> _speed;
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _lightning;
        private ConfigEntry<float> _push;
        private ConfigEntry<float> _slowSeconds;

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _distance = ConfigCategories.BindConfig(config, section, "ThunderRamDistance", 8f, "EN: Meters of the dash. RU: Длина рывка в метрах.", true, order++, new AcceptableValueRange<float>(2f, 20f), null, null);
            _speed = ConfigCategories.BindConfig(config, section, "ThunderRamSpeed", 16f, "EN: Speed of the dash in meters a second. RU: Скорость рывка в метрах в секунду.", true, order++, new AcceptableValueRange<float>(4f, 40f), null, null);
            _damage = ConfigCategories.BindConfig(config, section, "ThunderRamDamage", 1f, "EN: The first enemy's damage as a share of a normal hit of the weapon in hand, grown like an ability blow. RU: Урон первому врагу в долях обычного удара оружием в руке, растёт как удар способности.", true, order++, new AcceptableValueRange<float>(0f, 10f), null, null);
            _lightning = ConfigCategories.BindConfig(config, section, "ThunderRamLightning", 0.5f, "EN: Lightning the first enemy takes on top, as a share of a normal hit. RU: Молния сверху по первому врагу, в долях обычного удара.", true, order++, new AcceptableValueRange<float>(0f, 10f), null, null);
            _push = ConfigCategories.BindConfig(config, section, "ThunderRamPush", 60f, "EN: How hard the enemies around the first one are thrown back. RU: С какой силой отлетают враги рядом с первым.", true, order++, new AcceptableValueRange<float>(0f, 300f), null, null);
            _slowSeconds = ConfigCategories.BindConfig(config, section, "ThunderRamSlowSeconds", 3f, "EN: Seconds a boss or a chieftain is slowed by half instead of staggered. Takes effect after a restart. RU: На сколько секунд босс или вожак замедляется вдвое вместо оглушения. Действует после перезапуска.", true, order++, new AcceptableValueRange<float>(0.5f, 20f), null, null);
        }

        // Put on a boss or a chieftain instead of a stagger: half speed for the configured seconds.
        private static SE_Stats _dazed;

        internal override void Register()
        {
            if (_dazed != null) return;
            _dazed = ScriptableObject.CreateInstance<SE_Stats>();
            _dazed.name = "SE_QUAVETO_Dazed";
            _dazed.m_name = "$se_quaveto_dazed";
            _dazed.m_icon = Icon;
            // The duration is read once, when the effect is built, so a later change to
            // ThunderRamSlowSeconds only applies after a restart.
            _dazed.m_ttl = Mathf.Clamp(_slowSeconds?.Value ?? 3f, 0.5f, 20f);
            _dazed.m_speedModifier = -0.5f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_dazed, false));
        }

        internal override string Numbers(Player player)
        {
            // When Hit fails, its message is shown. For a weapon that deals no damage, that
            // message is null.
            if (!TankNumbers.Hit(player, out ItemDrop.ItemData weapon, out float damage, out string why)) return why;
            // This uses the same scaling as Strike, but with the averaged skill factor from
            // TankNumbers instead of a random roll.
            float power = damage * Abilities.AbilityFactor(player, weapon) * Power;
            return string.Format(Levels.L("A dash of {0} m. The first enemy: {1} + {2} lightning; the enemies around it fly back.", "Рывок на {0} м. Первый враг: {1} + {2} молнией; враги рядом с ним отлетают."),
                Levels.Num(Distance), TalentNumbers.N(power * Mathf.Max(0f, _damage?.Value ?? 1f)),
                TalentNumbers.N(power * Mathf.Max(0f, _lightning?.Value ?? 0.5f)));
        }

        internal override bool IsArmed(Player player) => _player != null && player == _player;

        internal override bool Activate(Player player)
        {
            // The ability refuses while any player is dashing, or while this player is off the
            // ground, attacking, or staggering.
            if (_player != null || !player.IsOnGround() || player.InAttack() || player.IsStaggering()) return false;
            // The camera's forward direction is flattened to the horizontal plane. When the camera
            // looks almost straight up or down, the flattened vector is near zero, so the body's
            // forward direction is used instead.
            Vector3 dir = GameCamera.instance != null ? GameCamera.instance.transform.forward : player.GetLookDir();
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = player.transform.forward;
            _player = player;
            _dir = dir.normalized;
            // With the defaults, 8 m at 16 m/s gives a 0.5 s dash.
            _until = Time.time + Distance / Speed;
            _savedRun = player.m_runSpeed;
            // The run speed is only ever raised, never lowered, so a faster player keeps their
            // speed.
            player.m_runSpeed = Mathf.Max(_savedRun, Speed);
            player.transform.rotation = Quaternion.LookRotation(_dir);
            AbilityFx.Play(player.transform.position, player.transform.rotation, new[] { "fx_GP_Activation" });
            return true;
        }

        // Restores the run speed and ends the dash.
        private static void Stop()
        {
            if (_player != null) _player.m_runSpeed = _savedRun;
            _player = null;
        }

        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyRef = Shared.FieldRef<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDirRef = Shared.FieldRef<Character, Vector3>("m_moveDir");
        private static readonly List<Character> Around = new List<Character>();

        /// <summary>
        /// Runs every physics tick of the dashing player. It ends the dash on timeout, death, or
        /// stagger. Otherwise it drives the body and looks for the first enemy in front.
        /// </summary>
        private void Push(Player player)
        {
            if (Time.time >= _until || player.IsDead() || player.IsStaggering()) { Stop(); return; }
            Rigidbody body = BodyRef != null ? BodyRef(player) : null;
            if (body != null)
            {
                Vector3 velocity = _dir * Speed;
                // Upward velocity is dropped, but falling is kept, so the dash cannot lift the
                // player while gravity still applies.
                velocity.y = Mathf.Min(0f, body.linearVelocity.y);
                body.linearVelocity = velocity;
            }
            Around.Clear();
            // The probe is a 1.6 m sphere centered 1.2 m ahead of the player's center point. The
            // list is reused and cleared each tick.
            Character.GetCharactersInRange(player.GetCenterPoint() + _dir * 1.2f, 1.6f, Around);
            Character target = null;
            float nearest = float.MaxValue;
            foreach (Character c in Around)
            {
                // Only living, non-player enemies of the dasher count. Among them, the one nearest
                // by squared distance is chosen.
                if (c == null || c == player || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(player, c)) continue;
                float d = (c.transform.position - player.transform.position).sqrMagnitude;
                if (d < nearest) { nearest = d; target = c; }
            }
            if (target == null) return;
            // The dash is stopped before striking, so a throw inside Strike cannot leave the dash
            // running or the run speed raised.
            Stop();
            try { Strike(player, target); }
            catch (Exception e) { Shared.Log.LogWarning("QUAVETO: Thunder Ram failed: " + e.Message); }
        }

        /// <summary>
        /// Deals the ram blow to the target and then shoves the other enemies within 3 m of it.
        /// Nothing happens without a weapon that has an attack.
        /// </summary>
        private void Strike(Player player, Character target)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared?.m_attack == null) return;
            Skills.SkillType skill = weapon.m_shared.m_skillType;
            // The attack multiplier, the ability factor, Power, and a random skill roll scale both
            // the weapon damage and the lightning.
            float factor = weapon.m_shared.m_attack.m_damageMultiplier * Abilities.AbilityFactor(player, weapon) * Power
                * player.GetRandomSkillFactor(skill);
            HitData.DamageTypes types = weapon.GetDamage();
            // The lightning is based on the damage before scaling. Worked example: 50 base damage
            // with a factor of 1.2 and the default shares deals 60 of the weapon's kinds plus 50 ×
            // 1.2 × 0.5 = 30 lightning.
            float before = Abilities.CombatDamage(types);
            types.Modify(factor * Mathf.Max(0f, _damage?.Value ?? 1f));
            types.m_lightning += before * factor * Mathf.Max(0f, _lightning?.Value ?? 0.5f);
            bool strong = Plugin.IsBoss(target) || Chieftains.Is(target);
            float push = Mathf.Max(0f, _push?.Value ?? 60f);
            // Bosses and chieftains get no push and a normal stagger multiplier, and they carry
            // the dazed effect instead. Others get half the push force and a stagger multiplier of
            // 100.
            HitData hit = AbilityHits.Make(player, types, skill, strong ? 0f : push * 0.5f, weapon);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = _dir;
            hit.m_staggerMultiplier = strong ? 1f : 100f;
            hit.m_statusEffectHash = strong && _dazed != null ? _dazed.NameHash() : 0;
            // This blow is dealt directly, not through TankStrikes.Send.
            target.Damage(hit);
            AbilityFx.Play(hit.m_point, Quaternion.identity, new[] { "fx_chainlightning_hit", "fx_lightningweapon_hit" });
            AbilityFx.PlayList(weapon.m_shared.m_hitEffect, hit.m_point, Quaternion.identity);
            foreach (Character other in AbilityHits.EnemiesAround(player, target.transform.position, 3f))
            {
                // The first target, bosses, and chieftains are skipped. When push is zero or less,
                // no enemy is shoved.
                if (other == target || Plugin.IsBoss(other) || Chieftains.Is(other) || push <= 0f) continue;
                // The shove deals no damage. It points away from the player and cannot be dodged
                // or blocked.
                HitData shove = new HitData { m_point = other.GetCenterPoint(), m_dir = (other.transform.position - player.transform.position).normalized,
                    m_pushForce = push, m_dodgeable = false, m_blockable = false, m_hitType = HitData.HitType.PlayerHit };
                shove.SetAttacker(player);
                TankStrikes.Send(other, shove);
            }
        }

        // Drives the dash on every physics tick of the dashing player.
        [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
        private static class DashPatch
        {
            /// <summary>
            /// Only the dashing player's tick drives the dash, and only once the instance exists.
            /// </summary>
            private static void Postfix(Character __instance) { if (_player != null && __instance == _player && _instance != null) _instance.Push(_player); }
        }

        // While dashing: no attacks or dodges, block and run held, and the move direction fixed to the dash.
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class ControlsPatch
        {
            /// <summary>
            /// This overrides the player's inputs before SetControls applies them. Attacks and
            /// dodging are cleared, block and run are held, and auto-run is turned off.
            /// </summary>
            private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
                ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool run, ref bool autoRun, ref bool dodge)
            {
                if (_player == null || __instance != _player) return;
                attack = false;
                attackHold = false;
                secondaryAttack = false;
                secondaryAttackHold = false;
                dodge = false;
                block = true;
                blockHold = true;
                run = true;
                autoRun = false;
            }

            /// <summary>
            /// This runs after SetControls has set the move direction, and replaces it with the
            /// dash direction, so player input cannot steer the dash.
            /// </summary>
            private static void Postfix(Player __instance) { if (_player != null && __instance == _player && MoveDirRef != null) MoveDirRef(__instance) = _dir; }
        }
    }
}

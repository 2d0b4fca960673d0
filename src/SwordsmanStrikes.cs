/*
 * Holds the swordsman's melee abilities and the single-target blow they share.
 * SwordsmanStrikes.Strike builds a hit from the weapon in hand, scaled by share, power and a skill
 * roll, and applies it while Striking is true. Onslaught dashes the player along the flattened
 * look direction. Activate stores the dash state, DashPatch pushes the body on each physics step,
 * and ControlsPatch locks input and steers. Push strikes the nearest enemy ahead and ends the
 * dash. DisarmingStrike plays a power-attack template through MeleeRunner. Mark then adds
 * DisarmedEffect to hits from that template, carrying its duration and weakening in the hit's
 * level fields.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Удар способности оружием в руке по одной цели.
    internal static class SwordsmanStrikes
    {
        /// <summary>
        /// True only while target.Damage runs inside Strike; the finally block clears it even when
        /// Damage throws.
        /// </summary>
        internal static bool Striking { get; private set; }

        internal static bool Strike(Player player, Character target, float share, float power, Vector3 dir, float push,
            int statusHash, short itemLevel = 0, float skillLevel = 0f)
        {
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            // Nothing is struck without a weapon that has a primary attack, or when the target is
            // missing or dead; false tells the caller so.
            if (weapon?.m_shared?.m_attack == null || target == null || target.IsDead()) return false;
            Skills.SkillType skill = weapon.m_shared.m_skillType;
            HitData.DamageTypes damage = weapon.GetDamage();
            // Weapon base damage times its attack multiplier, AbilityFactor, power, share and a
            // random skill factor; share 1.2 with every other factor at 1 gives 120% of the base.
            damage.Modify(weapon.m_shared.m_attack.m_damageMultiplier * Abilities.AbilityFactor(player, weapon) * power *
                share * player.GetRandomSkillFactor(skill));
            HitData hit = AbilityHits.Make(player, damage, skill, push, weapon);
            // Status effects on the player may modify the hit for this skill before it lands.
            player.GetSEMan()?.ModifyAttack(skill, ref hit);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = dir;
            hit.m_statusEffectHash = statusHash;
            // Level fields are written only when a status effect is attached, since they carry its
            // parameters.
            if (statusHash != 0)
            {
                hit.m_itemLevel = itemLevel;
                hit.m_skillLevel = skillLevel;
            }
            Striking = true;
            try
            {
                target.Damage(hit);
            }
            finally
            {
                Striking = false;
            }
            // Hit effects play only after Damage returns; an exception from Damage skips them and
            // propagates to the caller.
            AbilityFx.PlayList(weapon.m_shared.m_hitEffect, hit.m_point, Quaternion.identity);
            return true;
        }
    }

    // Удары мечника.
    internal sealed class Onslaught : Ability
    {
        private static Onslaught _instance;
        /// <summary>
        /// The dashing player, or null; it also serves as the busy flag checked by Activate, Push
        /// and both patches.
        /// </summary>
        private static Player _player;
        private static Vector3 _dir;
        /// <summary>
        /// _until ends the dash by time, and _savedRun is the run speed that Stop restores.
        /// </summary>
        private static float _until;
        private static float _savedRun;
        /// <summary>
        /// Single slow effect created by Register; its duration and speed are read from config only
        /// at that moment.
        /// </summary>
        private static SE_Stats _slow;
        private BepInEx.Configuration.ConfigEntry<float> _distance;
        private BepInEx.Configuration.ConfigEntry<float> _speed;
        private BepInEx.Configuration.ConfigEntry<float> _damage;
        private BepInEx.Configuration.ConfigEntry<float> _slowPercent;
        private BepInEx.Configuration.ConfigEntry<float> _slowSeconds;

        internal Onslaught() : base("Onslaught", "ability_onslaught") { _instance = this; }

        protected override float DefaultCost { get { return 40f; } }
        protected override float DefaultCooldown { get { return 10f; } }
        protected override string English { get { return "Onslaught"; } }
        protected override string Russian { get { return "Натиск"; } }

        private float Distance
        {
            // Dash length and speed set the duration: the default 8 m at 16 m/s lasts 0.5 s.
            get { return Mathf.Clamp(_distance != null ? _distance.Value : 8f, 2f, 20f); }
        }

        private float Speed
        {
            get { return Mathf.Clamp(_speed != null ? _speed.Value : 16f, 4f, 40f); }
        }

        private float Share
        {
            // The share may be 0 here, which leaves only the slow.
            get { return Mathf.Clamp(_damage != null ? _damage.Value : 1.2f, 0f, 10f); }
        }

        private float SlowPercent
        {
            get { return Mathf.Clamp(_slowPercent != null ? _slowPercent.Value : 40f, 0f, 90f); }
        }

        private float SlowSeconds
        {
            get { return Mathf.Clamp(_slowSeconds != null ? _slowSeconds.Value : 3f, 0.5f, 20f); }
        }

        protected override void BindExtra(BepInEx.Configuration.ConfigFile config, string section, ref int order)
        {
            _distance = ConfigCategories.BindConfig(config, section, "OnslaughtDistance", 8f,
                "EN: Meters of the dash. RU: Длина рывка в метрах.", true, order++,
                new BepInEx.Configuration.AcceptableValueRange<float>(2f, 20f));
            _speed = ConfigCategories.BindConfig(config, section, "OnslaughtSpeed", 16f,
                "EN: Speed of the dash in meters a second. RU: Скорость рывка в метрах в секунду.", true, order++,
                new BepInEx.Configuration.AcceptableValueRange<float>(4f, 40f));
            _damage = ConfigCategories.BindConfig(config, section, "OnslaughtDamage", 1.2f,
                "EN: The first enemy's damage as a share of a normal hit of the weapon in hand, grown like an ability blow. RU: Урон первому врагу в долях обычного удара оружием в руке, растёт как удар способности.",
                true, order++, new BepInEx.Configuration.AcceptableValueRange<float>(0f, 10f));
            _slowPercent = ConfigCategories.BindConfig(config, section, "OnslaughtSlowPercent", 40f,
                "EN: Percent the first enemy is slowed (bosses and chieftains are not). Takes effect after a restart. RU: На сколько процентов замедляется первый враг (боссы и вожаки — нет). Действует после перезапуска.",
                true, order++, new BepInEx.Configuration.AcceptableValueRange<float>(0f, 90f));
            _slowSeconds = ConfigCategories.BindConfig(config, section, "OnslaughtSlowSeconds", 3f,
                "EN: Seconds the slow lasts. Takes effect after a restart. RU: Сколько секунд длится замедление. Действует после перезапуска.",
                true, order++, new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 20f));
        }

        internal override void Register()
        {
            // Created only once; later calls keep the first instance and its values.
            if (_slow != null) return;
            _slow = ScriptableObject.CreateInstance<SE_Stats>();
            _slow.name = "SE_QUAVETO_Onslaught";
            _slow.m_name = "$se_quaveto_onslaught";
            _slow.m_icon = Icon;
            _slow.m_ttl = SlowSeconds;
            // The percent becomes a negative speed modifier, so 40 gives -0.4.
            _slow.m_speedModifier = -SlowPercent / 100f;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(_slow, false));
        }

        internal override bool WeaponReady(Player player, bool classWeapon)
        {
            return SwordsmanTalents.MeleeReady(player, Class, classWeapon);
        }

        internal override string WeaponMissing(AbilityClass c)
        {
            return SwordsmanTalents.MeleeMissing(this, c) ?? base.WeaponMissing(c);
        }

        internal string Text()
        {
            return Levels.L(
                "A dash of up to " + Levels.Num(Distance) + " m where you look. The first enemy in the way takes " +
                Levels.Num(Share * 100f) + "% of a blow and is " + Levels.Num(SlowPercent) + "% slower for " +
                Levels.Num(SlowSeconds) + " s; bosses and chieftains take the blow only.",
                "Рывок до " + Levels.Num(Distance) + " м туда, куда вы смотрите. Первый враг на пути получает " +
                Levels.Num(Share * 100f) + "% удара и " + Levels.Num(SlowSeconds) + " с медленнее на " +
                Levels.Num(SlowPercent) + "%; боссы и вожаки получают только удар.");
        }

        internal override string Numbers(Player player)
        {
            ItemDrop.ItemData weapon;
            float damage;
            string error;
            // Shows the hit damage from TankNumbers.Hit scaled by AbilityFactor, Power and Share,
            // without the random skill factor.
            if (!TankNumbers.Hit(player, out weapon, out damage, out error)) return error;
            return string.Format(Levels.L("A dash of {0} m. The first enemy: {1}.", "Рывок на {0} м. Первый враг: {1}."),
                Levels.Num(Distance), TalentNumbers.N(damage * Abilities.AbilityFactor(player, weapon) * Power * Share));
        }

        internal override bool IsArmed(Player player)
        {
            // Counts as armed for as long as this player's dash lasts.
            return _player != null && player == _player;
        }

        internal override bool Activate(Player player)
        {
            // Refused while another dash runs, or when the player is in the air, attacking or
            // staggering.
            if (_player != null || !player.IsOnGround() || player.InAttack() || player.IsStaggering()) return false;
            Vector3 dir = GameCamera.instance != null ? GameCamera.instance.transform.forward : player.GetLookDir();
            // Flattened to the ground plane; looking nearly straight up or down leaves under 0.1
            // of horizontal length, so the body's facing is used instead.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = player.transform.forward;
            _player = player;
            _dir = dir.normalized;
            _until = Time.time + Distance / Speed;
            _savedRun = player.m_runSpeed;
            // Run speed is raised to at least Speed and never lowered; Stop restores the saved
            // value.
            player.m_runSpeed = Mathf.Max(_savedRun, Speed);
            player.transform.rotation = Quaternion.LookRotation(_dir);
            AbilityFx.Play(player.transform.position, player.transform.rotation, "fx_GP_Activation");
            return true;
        }

        private static void Stop()
        {
            // Restores the run speed before forgetting the player; a second call with no dash does
            // nothing.
            if (_player != null) _player.m_runSpeed = _savedRun;
            _player = null;
        }

        /// <summary>
        /// Field accessors for the character's rigid body and move direction; where one is null,
        /// the step that needs it is skipped.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, Rigidbody> BodyRef =
            Shared.FieldRef<Character, Rigidbody>("m_body");
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, Vector3> MoveDirRef =
            Shared.FieldRef<Character, Vector3>("m_moveDir");
        /// <summary>
        /// Buffer reused for the range query and cleared before each use.
        /// </summary>
        private static readonly List<Character> Around = new List<Character>();

        private void Push(Player player)
        {
            // The dash ends on timeout, death or stagger.
            if (Time.time >= _until || player.IsDead() || player.IsStaggering()) { Stop(); return; }
            Rigidbody body = BodyRef != null ? BodyRef(player) : null;
            if (body != null)
            {
                Vector3 velocity = _dir * Speed;
                // Horizontal velocity is forced to the dash, while the vertical part keeps only a
                // fall, so the dash never lifts the player.
                velocity.y = Mathf.Min(0f, body.linearVelocity.y);
                body.linearVelocity = velocity;
            }
            Around.Clear();
            // Probe sphere of radius 1.6 m, centred 1.2 m ahead of the player's centre point.
            Character.GetCharactersInRange(player.GetCenterPoint() + _dir * 1.2f, 1.6f, Around);
            Character victim = null;
            float nearest = float.MaxValue;
            foreach (Character character in Around)
            {
                // Skips the dasher, other players, dead characters and anything that is not an
                // enemy.
                if (character == null || character == player || character.IsDead() || character.IsPlayer()) continue;
                if (!BaseAI.IsEnemy(player, character)) continue;
                // The victim is the candidate with the smallest squared distance between
                // positions.
                float d = (character.transform.position - player.transform.position).sqrMagnitude;
                if (d < nearest) { nearest = d; victim = character; }
            }
            if (victim == null) return;
            // The dash stops before the strike, so a failing strike still ends it.
            Stop();
            try
            {
                bool big = Plugin.IsBoss(victim) || Chieftains.Is(victim);
                // Bosses and chieftains get status hash 0 and take only damage; the push is always
                // 0.
                SwordsmanStrikes.Strike(player, victim, Share, Power, _dir, 0f, big || _slow == null ? 0 : _slow.NameHash(), 0, 0f);
            }
            catch (Exception exception)
            {
                Shared.Log.LogWarning("QUAVETO: Onslaught failed: " + exception.Message);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static class DashPatch
        {
            private static void Postfix(Character __instance)
            {
                // Runs after each physics update, and only for the dashing character.
                if (_player == null || __instance != _player || _instance == null) return;
                _instance.Push(_player);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), "SetControls")]
        private static class ControlsPatch
        {
            private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
                ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block,
                ref bool blockHold, ref bool run, ref bool autoRun, ref bool dodge)
            {
                if (_player == null || __instance != _player) return;
                // While dashing, every attack, block and dodge input is dropped and running is
                // forced.
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                dodge = block = blockHold = false;
                run = true;
                autoRun = false;
            }

            private static void Postfix(Player __instance)
            {
                // Move direction is overwritten after SetControls, so the dash follows _dir rather
                // than the player's input.
                if (_player != null && __instance == _player && MoveDirRef != null)
                    MoveDirRef(__instance) = _dir;
            }
        }
    }

    internal sealed class DisarmingStrike : Ability
    {
        private static DisarmingStrike _instance;
        /// <summary>
        /// Attack built by the latest Activate; Mark uses it to recognise the hits of this blow.
        /// </summary>
        private static Attack _template;
        private static DisarmedEffect _disarmed;
        private BepInEx.Configuration.ConfigEntry<float> _damage;
        private BepInEx.Configuration.ConfigEntry<float> _seconds;
        private BepInEx.Configuration.ConfigEntry<float> _weaker;
        private BepInEx.Configuration.ConfigEntry<float> _speed;

        internal DisarmingStrike() : base("DisarmingStrike", "ability_disarming_strike") { _instance = this; }

        protected override float DefaultCost { get { return 40f; } }
        protected override float DefaultCooldown { get { return 10f; } }
        protected override string English { get { return "Disarming Strike"; } }
        protected override string Russian { get { return "Разоружающий удар"; } }

        private float Share
        {
            get { return Mathf.Clamp(_damage != null ? _damage.Value : 1.3f, 0.1f, 10f); }
        }

        private float Seconds
        {
            get { return Mathf.Clamp(_seconds != null ? _seconds.Value : 6f, 0.5f, 60f); }
        }

        private float WeakerPercent
        {
            // The percent is clamped to 0–90, the same range DisarmedEffect applies.
            get { return Mathf.Clamp(_weaker != null ? _weaker.Value : 30f, 0f, 90f); }
        }

        protected override void BindExtra(BepInEx.Configuration.ConfigFile config, string section, ref int order)
        {
            _damage = ConfigCategories.BindConfig(config, section, "DisarmingStrikeDamage", 1.3f,
                "EN: Damage of the blow as a share of a normal hit of the weapon in hand, grown like an ability blow. RU: Урон удара в долях обычного удара оружием в руке, растёт как удар способности.",
                true, order++, new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 10f));
            _seconds = ConfigCategories.BindConfig(config, section, "DisarmingStrikeSeconds", 6f,
                "EN: Seconds the target stays disarmed. RU: Сколько секунд цель остаётся разоружённой.", true, order++,
                new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 60f));
            _weaker = ConfigCategories.BindConfig(config, section, "DisarmingStrikeWeakerPercent", 30f,
                "EN: Percent less damage a disarmed creature deals (chieftains too; bosses are never disarmed). RU: На сколько процентов меньше урона наносит разоружённое существо (вожаки тоже; боссы не разоружаются).",
                true, order++, new BepInEx.Configuration.AcceptableValueRange<float>(0f, 90f));
            _speed = ConfigCategories.BindConfig(config, section, "DisarmingStrikeSpeed", 1f,
                "EN: Animation speed of the blow. 1 = the weapon's own power attack. RU: Скорость анимации удара. 1 — родная скорость силовой атаки оружия.",
                true, order++, new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 3f));
        }

        internal override void Register()
        {
            if (_disarmed != null) return;
            _disarmed = ScriptableObject.CreateInstance<DisarmedEffect>();
            _disarmed.name = "SE_QUAVETO_Disarmed";
            _disarmed.m_name = "$se_quaveto_disarmed";
            _disarmed.m_icon = Abilities.LoadIcon("talent_disarmed");
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(_disarmed, false));
        }

        internal override bool WeaponReady(Player player, bool classWeapon)
        {
            return SwordsmanTalents.MeleeReady(player, Class, classWeapon);
        }

        internal override string WeaponMissing(AbilityClass c)
        {
            return SwordsmanTalents.MeleeMissing(this, c) ?? base.WeaponMissing(c);
        }

        internal string Text()
        {
            return Levels.L(
                "A heavy blow, " + Levels.Num(Share * 100f) + "% of a hit. For " + Levels.Num(Seconds) +
                " s the target deals " + Levels.Num(WeakerPercent) + "% less damage (chieftains too); a boss takes the blow only.",
                "Тяжёлый удар, " + Levels.Num(Share * 100f) + "% удара. " + Levels.Num(Seconds) + " с цель наносит на " +
                Levels.Num(WeakerPercent) + "% меньше урона (вожаки тоже); босс получает только удар.");
        }

        internal override string Numbers(Player player)
        {
            ItemDrop.ItemData weapon;
            float damage;
            string error;
            if (!TankNumbers.Hit(player, out weapon, out damage, out error)) return error;
            return string.Format(Levels.L("The blow: {0}; the target {1}% weaker for {2} s.", "Удар: {0}; цель слабее на {1}% на {2} с."),
                TalentNumbers.N(damage * Abilities.AbilityFactor(player, weapon) * Power * Share), Levels.Num(WeakerPercent), Levels.Num(Seconds));
        }

        internal override bool Activate(Player player)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared?.m_attack == null) return false;
            // Power attack animation of the weapon in hand.
            string animation = weapon.m_shared.m_secondaryAttack != null &&
                !string.IsNullOrEmpty(weapon.m_shared.m_secondaryAttack.m_attackAnimation)
                ? weapon.m_shared.m_secondaryAttack.m_attackAnimation : weapon.m_shared.m_attack.m_attackAnimation;
            // The template's multiplier is replaced by the full ability product; with weapon
            // multiplier 1, Share 1.3 and the other factors at 1, it becomes 1.3.
            Attack attack = MeleeRunner.Template(weapon, animation, 1);
            attack.m_damageMultiplier = weapon.m_shared.m_attack.m_damageMultiplier * Share *
                Abilities.AbilityFactor(player, weapon) * Power;
            // Stagger is raised to at least 1.5, and a higher template value is kept.
            attack.m_staggerMultiplier = Mathf.Max(attack.m_staggerMultiplier, 1.5f);
            _template = attack;
            // Speed is 1 before binding and is passed through to MeleeRunner.Start.
            float speed = _speed != null ? _speed.Value : 1f;
            return MeleeRunner.Start(player, attack, 1, speed, false);
        }

        internal static void Mark(Character target, HitData hit)
        {
            if (_template == null || _instance == null || _disarmed == null) return;
            // Once MeleeRunner is running something else, the template is dropped, so later hits
            // never disarm.
            if (!ReferenceEquals(MeleeRunner.Running, _template)) { _template = null; return; }
            // Bosses are never disarmed.
            if (Plugin.IsBoss(target)) return;
            hit.m_statusEffectHash = _disarmed.NameHash();
            // The duration is packed into itemLevel in tenths of a second: 6 s becomes 60, clamped
            // to 1–600, that is 0.1–60 s.
            hit.m_itemLevel = (short)Mathf.Clamp(Mathf.RoundToInt(_instance.Seconds * 10f), 1, 600);
            // The weakening percent travels in skillLevel for DisarmedEffect.SetLevel.
            hit.m_skillLevel = _instance.WeakerPercent;
        }

        internal static bool IsDisarmed(Character character)
        {
            SEMan seman = character != null ? character.GetSEMan() : null;
            // Looks the effect up by its name hash; false before Register has run or when the
            // character has no SEMan.
            return _disarmed != null && seman != null && seman.HaveStatusEffect(_disarmed.NameHash());
        }
    }

    // Разоружение: длительность приходит в itemLevel десятыми долями секунды,
    // ослабление урона — в skillLevel процентами.
    internal sealed class DisarmedEffect : SE_Stats
    {
        internal const string EffectName = "SE_QUAVETO_Disarmed";

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // itemLevel 0 keeps the current ttl; 60 gives 6 s.
            if (itemLevel > 0) m_ttl = itemLevel / 10f;
            m_modifyAttackSkill = (Skills.SkillType)999;
            // The damage factor is one minus the clamped percent: 30 gives 0.7, and anything above
            // 90 gives 0.1.
            m_damageModifier = 1f - Mathf.Clamp(skillLevel, 0f, 90f) / 100f;
        }
    }
}

/*
 * Implements an ability that marks every enemy within a configured radius of the player with a
 * status effect and then starts a healing status effect on the player. Register must run before
 * Activate. It builds both status effect templates and registers the enemy effect, and Activate
 * returns false until that has happened. On each update, TauntEffect writes the player who applied
 * it into the monster AI's creature target. TauntRegen keeps a list of tick series, each counted
 * from the effect's time when it was added. Healing uses amulet-based config values, or a share of
 * maximum health when TankTalents.On(Class) holds.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // Taunt: the tank shouts, every enemy in the radius gets a status effect that keeps forcing its
    // target onto the tank while it lasts, and the tank heals in ticks on a clock of its own.
    internal sealed class Taunt : Ability
    {
        // The code status effect's name.
        internal const string EffectName = "SE_QUAVETO_Taunted";

        /// <summary>
        /// Static and shared by every instance, so Register creates and registers the enemy effect
        /// only once, even if it runs again.
        /// </summary>
        private static TauntEffect _effect;
        internal Taunt() : base("Taunt", "ability_taunt") { }

        protected override float DefaultCost => 30f;
        protected override float DefaultCooldown => 20f;
        protected override int DefaultCharges => 2;
        protected override int DefaultChargeLevels => 3;
        protected override float OldCooldown => 15f;

        protected override string English => "Taunt";
        protected override string Russian => "Провокация";

        /// <summary>
        /// The getters below clamp the values again to the same ranges used when binding, and fall
        /// back to the defaults while an entry is still null before BindExtra has run.
        /// </summary>
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _heal;
        private ConfigEntry<float> _healPerLevel;
        private ConfigEntry<float> _healSeconds;
        private ConfigEntry<float> _healInterval;
        private ConfigEntry<float> _healPerRank;

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _radius = ConfigCategories.BindConfig(config, section, "TauntRadius", 20f,
                "EN: Radius of the taunt in meters. RU: Радиус провокации в метрах.",
                true, order++, new AcceptableValueRange<float>(2f, 40f), null, null);
            _seconds = ConfigCategories.BindConfig(config, section, "TauntSeconds", 10f,
                "EN: Seconds taunted enemies keep attacking the tank. RU: Сколько секунд спровоцированные враги атакуют только танка.",
                true, order++, new AcceptableValueRange<float>(1f, 30f), null, null);
            // Apply copies the new duration into the registered template's m_ttl, so later taunts
            // use it without registering again.
            _seconds.SettingChanged += (_, __) => Apply();
            _heal = ConfigCategories.BindConfig(config, section, "TauntHeal", 20f,
                "EN: Health the tank regains per tick (every TauntHealInterval seconds for TauntHealSeconds), with a first-level amulet. RU: Сколько здоровья танк восстанавливает за тик (раз в TauntHealInterval секунд в течение TauntHealSeconds), с амулетом 1-го уровня.",
                true, order++, new AcceptableValueRange<float>(0f, 500f), null, null);
            _healPerLevel = ConfigCategories.BindConfig(config, section, "TauntHealPerLevel", 10f,
                "EN: Health per tick added for every amulet level above the first: 20 + 10 gives 20 at level 1 and 90 at level 8. RU: Сколько здоровья за тик добавляет каждый уровень амулета выше первого: 20 + 10 дают 20 на 1-м уровне и 90 на 8-м.",
                true, order++, new AcceptableValueRange<float>(0f, 200f), null, null);
            _healSeconds = ConfigCategories.BindConfig(config, section, "TauntHealSeconds", 12f,
                "EN: Seconds the tank keeps healing after a taunt, on its own clock (it may outlast the taunt). 0 turns the healing off. RU: Сколько секунд танк лечится после провокации, по своим часам (может длиться дольше провокации). 0 выключает лечение.",
                true, order++, new AcceptableValueRange<float>(0f, 60f), null, null);
            _healInterval = ConfigCategories.BindConfig(config, section, "TauntHealInterval", 3f,
                "EN: Seconds between two heals: 3 over 12 s heals 4 times, at 3, 6, 9 and 12 s. RU: Через сколько секунд повторяется лечение: 3 за 12 с дают 4 раза — на 3, 6, 9 и 12 с.",
                true, order++, new AcceptableValueRange<float>(0.5f, 30f), null, null);
            _healPerRank = BindPerRank(config, section, ref order, "HealPerRank", 10f,
                "this much more health per healing tick.",
                "столько здоровья сверху за каждый тик лечения.", 500f);

            // While Abilities.Retuning is set, radius, duration, heal and per-level heal are
            // passed to Shared.Retune with lower figures.
            if (Abilities.Retuning)
            {
                Shared.Retune(_radius, 12f);
                Shared.Retune(_seconds, 6f);
                Shared.Retune(_heal, 10f);
                Shared.Retune(_healPerLevel, 5f);
            }
        }

        private float Duration => Mathf.Clamp(_seconds?.Value ?? 10f, 1f, 30f);
        internal float Radius => Mathf.Clamp(_radius?.Value ?? 20f, 2f, 40f);
        /// <summary>
        /// Gives other classes the same clamped duration that Apply writes into the effect.
        /// </summary>
        internal float TauntSeconds => Duration;

        /// <summary>
        /// Returns a description only in talent mode; otherwise it returns null.
        /// </summary>
        internal override string Numbers(Player player)
        {
            if (TankTalents.On(Class))
            {
                TankTalents.TauntHeal(out float percent, out float over, out float every);
                // The 0.001 keeps 12 / 3 at 4 ticks even if the float division lands just under 4;
                // the Max(1, …) keeps the per-tick figure from dividing by zero. Example: 200
                // maximum health and 30% gives 60 in total, which is 15 per tick over 4 ticks.
                int ticks = Mathf.Max(1, Mathf.FloorToInt(over / every + 0.001f));
                float maximum = player.GetMaxHealth();
                return string.Format(Levels.L(
                    "Enemies within {0} m attack only you for {1} s. You heal {2} ({3}% of {4}) over {5} s: {6} every {7} s; another Taunt adds its own healing.",
                    "Враги в {0} м {1} с атакуют только вас. Вы лечите {2} ({3}% от {4}) за {5} с: по {6} раз в {7} с; новая Провокация добавляет своё лечение."),
                    Levels.Num(Radius), Levels.Num(Duration), Mathf.RoundToInt(maximum * percent / 100f), Levels.Num(percent),
                    Mathf.RoundToInt(maximum), Levels.Num(over), Mathf.RoundToInt(maximum * percent / 100f / ticks),
                    Levels.Num(every));
            }
            return null;
        }
        /// <summary>
        /// Shows the rank bonus as HealPerRank times level, for example 10 × 3 = +30 per tick.
        /// </summary>
        protected override void UpgradeParts(List<string> parts, int level) => parts.Add(string.Format(
            Levels.L("+{0} health per heal tick", "+{0} здоровья за тик лечения"), Levels.Num((_healPerRank?.Value ?? 10f) * level)));

        /// <summary>
        /// _regen is an instance field and is built before the static guard. It is never registered
        /// with the item manager and is only added directly through the player's SEMan.
        /// </summary>
        internal override void Register()
        {
            // The tank's heal effect carries the ability's own name and icon.
            if (_regen == null)
            {
                _regen = ScriptableObject.CreateInstance<TauntRegen>();
                _regen.name = "SE_QUAVETO_TauntRegen";
                _regen.m_name = Name;
                _regen.m_icon = Icon;
            }
            if (_effect != null) return;
            _effect = ScriptableObject.CreateInstance<TauntEffect>();
            _effect.name = EffectName;
            _effect.m_name = "$se_quaveto_taunted";
            _effect.m_icon = Icon;
            // Runs before registration, so the registered template already carries the configured
            // duration.
            Apply();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_effect, false));
        }

        /// <summary>
        /// Does nothing before Register has created the effect.
        /// </summary>
        private void Apply()
        {
            if (_effect != null) _effect.m_ttl = Duration;
        }

        private TauntRegen _regen;

        // The heal per tick grows with the equipped amulet's level.
        private void StartRegen(Player player)
        {
            if (TankTalents.On(Class))
            {
                StartTalentRegen(player);
                return;
            }
            float seconds = Mathf.Clamp(_healSeconds?.Value ?? 12f, 0f, 60f);
            float interval = Mathf.Clamp(_healInterval?.Value ?? 3f, 0.5f, 30f);
            var seMan = player.GetSEMan();
            // A duration shorter than one interval leaves no tick to run, so nothing starts; a
            // TauntHealSeconds of 0 turns healing off this way.
            if (_regen == null || seconds < interval || seMan == null) return;
            // The amulet's quality counts as its level, with a minimum of 1; with no amulet
            // equipped the level is 1.
            int level = Abilities.Equipped(player, out var equipment) != null ? Mathf.Max(1, equipment.m_quality) : 1;
            // Example: heal 20, per-level 10 and quality 3 give 20 + 10 × 2 = 40, plus the rank
            // bonus. The zero floor applies only to the part before the rank bonus.
            float perTick = Mathf.Max(0f, (_heal?.Value ?? 20f) + (_healPerLevel?.Value ?? 10f) * (level - 1)) + PerRank(_healPerRank, 10f);
            if (perTick <= 0f) return;
            _regen.m_ttl = seconds;
            _regen.m_icon = Icon;
            _regen.m_tooltip = Abilities.Format("$quaveto_ab_taunt_regen", Mathf.RoundToInt(perTick),
                interval.ToString("0.#", CultureInfo.InvariantCulture), Mathf.RoundToInt(seconds));
            // Any running heal is removed first, so in this mode a new taunt replaces the earlier
            // healing instead of adding to it. The template's m_ttl is set above before the effect
            // is added.
            seMan.RemoveStatusEffect(_regen.NameHash(), true);
            (seMan.AddStatusEffect(_regen, true) as TauntRegen)?.Add(perTick, interval, seconds);
        }

        // The healing talent: a share of maximum health spread evenly over the ticks of its period.
        private void StartTalentRegen(Player player)
        {
            TankTalents.TauntHeal(out float percent, out float over, out float every);
            var seMan = player.GetSEMan();
            // Unlike Numbers, this has no minimum of 1, so a period shorter than one interval
            // gives 0 ticks and no healing.
            int ticks = Mathf.FloorToInt(over / every + 0.001f);
            if (_regen == null || seMan == null || ticks <= 0 || percent <= 0f) return;
            // Another taunt adds its own healing to the running effect instead of replacing it.
            float perTick = player.GetMaxHealth() * percent / 100f / ticks;
            // Only when no heal is already running is the template, with ttl set to the period,
            // added to the player.
            var regen = seMan.GetStatusEffect(_regen.NameHash()) as TauntRegen;
            if (regen == null)
            {
                _regen.m_ttl = over;
                _regen.m_icon = Icon;
                regen = seMan.AddStatusEffect(_regen, true) as TauntRegen;
            }
            if (regen != null)
            {
                regen.m_tooltip = Abilities.Format("$quaveto_ab_taunt_regen", Mathf.RoundToInt(perTick),
                    every.ToString("0.#", CultureInfo.InvariantCulture), Mathf.RoundToInt(over));
                // Appends a new tick series on top of any running ones and stretches the effect's
                // lifetime to cover it.
                regen.Add(perTick, every, over);
            }
        }

        /// <summary>
        /// Returns false and does nothing if Register has not run. If no enemy is in range, it also
        /// shows a message before returning false.
        /// </summary>
        internal override bool Activate(Player player)
        {
            if (_effect == null) return false;
            var targets = AbilityHits.EnemiesAround(player, player.transform.position, Radius);
            if (targets.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Abilities.Localize("$msg_quaveto_ab_noenemies"));
                return false;
            }
            foreach (var enemy in targets)
            {
                // The hit carries only the status effect hash and no damage values. It cannot be
                // dodged or blocked.
                var hit = new HitData
                {
                    m_statusEffectHash = _effect.NameHash(),
                    m_dodgeable = false,
                    m_blockable = false,
                    m_point = enemy.GetCenterPoint(),
                    m_dir = (enemy.transform.position - player.transform.position).normalized,
                    m_hitType = HitData.HitType.PlayerHit
                };
                // The attacker set on the hit is how the enemy's effect can learn who taunted it.
                hit.SetAttacker(player);
                enemy.Damage(hit);
            }
            AbilityFx.Play(player.GetCenterPoint(), player.transform.rotation, "fx_GP_Activation", "sfx_goblinbrute_taunt");
            // Healing starts once per activation, however many enemies were hit.
            StartRegen(player);
            return true;
        }
    }

    // The tank's heal off the taunt: each Add starts its own series of ticks, counted from the
    // effect's time when it was added, and stretches the effect to cover it.
    internal sealed class TauntRegen : StatusEffect
    {
        /// <summary>
        /// Created on the first Add; series stay in the list after their ticks are done.
        /// </summary>
        private List<Healing> _healings;

        internal void Add(float perTick, float interval, float seconds)
        {
            // Guards against a zero interval, which would divide by zero during updates, and
            // against empty heals.
            if (interval <= 0f || perTick <= 0f) return;
            _healings ??= new List<Healing>();
            // Start is the effect's own elapsed time, so a series added to a running effect counts
            // its ticks from that moment.
            _healings.Add(new Healing
            {
                Start = m_time,
                Interval = interval,
                Ticks = Mathf.FloorToInt(seconds / interval + 0.001f),
                PerTick = perTick
            });
            // Example: added at time 5 with 12 seconds on an effect whose ttl is 12, the ttl
            // becomes 17, so the last tick, at 17, still falls inside the effect.
            m_ttl = Mathf.Max(m_ttl, m_time + seconds);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null || _healings == null) return;
            foreach (var healing in _healings)
            {
                // Ticks due so far are the elapsed time since Start divided by the interval,
                // capped at Ticks. Example: Start 5, interval 3 and time 11.2 give 2 due. The
                // while loop catches up on several ticks after a long frame, and Done never goes
                // beyond Ticks.
                int due = Mathf.Min(healing.Ticks, Mathf.FloorToInt((m_time - healing.Start) / healing.Interval + 0.001f));
                while (healing.Done < due)
                {
                    healing.Done++;
                    m_character.Heal(healing.PerTick, true);
                }
            }
        }

        /// <summary>
        /// A class rather than a struct, so healing.Done++ inside the foreach changes the object
        /// stored in the list.
        /// </summary>
        private sealed class Healing
        {
            internal float Start;
            internal float Interval;
            internal int Ticks;
            internal int Done;
            internal float PerTick;
        }
    }

    // The effect on a taunted enemy: while it lasts, the monster's target is forced onto the taunter.
    internal sealed class TauntEffect : StatusEffect
    {
        /// <summary>
        /// Remains null until SetAttacker runs; while it is null, the update does nothing.
        /// </summary>
        private Character _taunter;

        // Remembers who taunted and alerts the monster.
        public override void SetAttacker(Character attacker)
        {
            base.SetAttacker(attacker);
            _taunter = attacker;
            // Guarded because m_character may not be set yet; Alert is called only when a BaseAI
            // is present.
            var ai = m_character != null ? m_character.GetComponent<BaseAI>() : null;
            if (ai != null) ai.Alert();
        }

        /// <summary>
        /// Private MonsterAI fields are reached by name through Shared.FieldRef. Both references
        /// are checked for null before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
            Shared.FieldRef<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticTarget =
            Shared.FieldRef<MonsterAI, StaticTarget>("m_targetStatic");

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Once the taunter is gone or dead, the forcing stops, while the effect itself runs on
            // until its ttl.
            if (_taunter == null || _taunter.IsDead()) return;
            if (m_character == null || Target == null) return;
            var ai = m_character.GetComponent<MonsterAI>();
            // Only characters with a MonsterAI are forced; other AIs are only alerted in
            // SetAttacker.
            if (ai == null) return;
            // Each frame the creature target is set to the taunter and any static target dropped.
            Target(ai) = _taunter;
            // Clearing the static target keeps the monster from staying on an object while it is
            // taunted.
            if (StaticTarget != null) StaticTarget(ai) = null;
        }
    }
}

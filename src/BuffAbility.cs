using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // A personal timed status with a look.
    internal abstract class BuffAbility : Ability
    {
        // EN: What the timer was before the option reached the config. Retuning only moves a value still
        // on it. RU: До значения в конфиге. Настройка двигает только значение, всё ещё стоящее на нём.
        protected virtual float OldSeconds { get { return -1f; } }

        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _secondsPerRank;
        // EN: How long the timer runs while the class drives the buff. RU: Сколько работает таймер, пока
        // класс управляет бафом.
        private ConfigEntry<float> _talentSeconds;
        private SE_Stats _effect;

        protected BuffAbility(string id, string iconFile) : base(id, iconFile)
        {
        }

        protected abstract float DefaultSeconds { get; }
        protected abstract void Configure(SE_Stats effect, Player player);
        protected virtual string[] StartEffects { get { return new[] { "fx_GP_Activation" }; } }

        // The entry of the base timer, for a variant that moves its value.
        protected ConfigEntry<float> SecondsEntry { get { return _seconds; } }

        protected float Seconds
        {
            get { return Mathf.Clamp(_seconds?.Value ?? DefaultSeconds, 1f, 120f); }
        }

        // EN: Extra seconds the timer gains for each rank put into the ability, on top of its base
        // time - so ranking a shout lengthens it, not only making it stronger. Zero means the
        // ability gains nothing from its level. RU: На сколько секунд таймер
        // растёт за каждый ранг, вложенный в умение, поверх базового
        // времени - так разученный вопль не только крепче, но и работает дольше. Ноль - умение так не растёт.
        protected virtual float DefaultSecondsPerRank { get { return 0f; } }

        // EN: How long it runs once the class drives the buff, or negative when it has none.
        // RU: Сколько оно работает, когда класс управляет бафом, или отрицательное, когда таких цифр
        // нет.
        protected virtual float DefaultTalentSeconds { get { return -1f; } }

        // EN: How long the buff runs. RU: Сколько длится баф.
        internal float Duration
        {
            get
            {
                return DefaultTalentSeconds >= 0f && Class != null && ClassTalents.IsOn(Class)
                    ? Mathf.Clamp(_talentSeconds?.Value ?? DefaultTalentSeconds, 1f, 120f)
                    : Seconds + PerRank(_secondsPerRank, DefaultSecondsPerRank);
            }
        }

        protected sealed override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _seconds = ConfigCategories.BindConfig(config, section, Id + "Seconds", DefaultSeconds,
                "EN: Seconds " + English + " lasts. RU: Сколько секунд длится " + Russian + ".",
                true, order++, new AcceptableValueRange<float>(1f, 120f));
            // The stored value moves only when it still holds the old default, so a timer the user
            // set by hand stays as it is.
            if (Abilities.Retuning && OldSeconds >= 0f)
            {
                Shared.Retune(_seconds, OldSeconds);
            }
            // Without a per-rank value the entry is never bound, so Duration falls back to the
            // default through PerRank.
            if (DefaultSecondsPerRank > 0f)
            {
                _secondsPerRank = BindPerRank(config, section, ref order, "SecondsPerRank", DefaultSecondsPerRank,
                    "this many seconds longer.", "на столько секунд дольше.", 60f);
            }
            // A negative talent default means the class has no timer of its own, and no option for
            // it is made.
            if (DefaultTalentSeconds >= 0f)
            {
                _talentSeconds = ConfigCategories.BindConfig(config, section, Id + "TalentSeconds",
                    DefaultTalentSeconds,
                    "EN: Seconds " + English + " lasts while the class plays by its talent tree. " +
                    "RU: Сколько секунд длится " + Russian + ", пока класс играет по древу талантов.",
                    true, order++, new AcceptableValueRange<float>(1f, 120f));
            }
            BindBuff(config, section, ref order);
        }

        protected override void UpgradeParts(List<string> parts, int level)
        {
            if (DefaultSecondsPerRank > 0f)
            {
                parts.Add(string.Format(Levels.L("+{0} s duration", "+{0} с действия"),
                    Levels.Num((_secondsPerRank?.Value ?? DefaultSecondsPerRank) * level)));
            }
        }

        // EN: Each variant's own settings, beyond the seconds it shares with its siblings.
        // RU: Собственные настройки каждой разновидности сверх секунд, которые она
        // делит со своими.
        protected virtual void BindBuff(ConfigFile config, string section, ref int order)
        {
        }

        internal override void Register()
        {
            // One status object per ability, built once; later calls keep it.
            if (_effect != null)
            {
                return;
            }
            _effect = CreateEffect();
            _effect.name = "SE_QUAVETO_" + Id;
            _effect.m_name = Name;
            _effect.m_tooltip = Summary;
            _effect.m_icon = Icon;
        }

        // The status object; a variant may bring its own kind.
        protected virtual SE_Stats CreateEffect()
        {
            return ScriptableObject.CreateInstance<SE_Stats>();
        }

        internal override bool Activate(Player player)
        {
            var sem = player.GetSEMan();
            if (_effect == null || sem == null)
            {
                return false;
            }
            // Length, icon and stats are rewritten on the shared object at each activation, so
            // settings or level changes take effect on the next cast.
            _effect.m_ttl = Duration;
            _effect.m_icon = Icon;
            Configure(_effect, player);
            // Runs after Configure, so the status added already holds this cast's values.
            sem.AddStatusEffect(_effect, true);
            AbilityFx.Play(player.GetCenterPoint(), player.transform.rotation, StartEffects);
            return true;
        }

        // Ends the buff at once.
        internal void Stop(Player player)
        {
            var sem = player != null ? player.GetSEMan() : null;
            if (_effect != null && sem != null)
            {
                sem.RemoveStatusEffect(_effect.NameHash(), true);
            }
        }

        internal bool IsOn(Player player)
        {
            var sem = player != null ? player.GetSEMan() : null;
            return _effect != null && sem != null && sem.HaveStatusEffect(_effect.NameHash());
        }

        // EN: A buff that changes what the button does. RU: Баф, меняющий, что делает кнопка.
        internal override bool IsArmed(Player player)
        {
            return IsOn(player);
        }
    }
}

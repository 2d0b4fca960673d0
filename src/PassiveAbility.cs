using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>A class's passive ability: worn with the class's amulet it works the whole time, with no button. Each one has its own translation token and its own
    /// settings, and its effect lives behind the class's check.</summary>
    internal abstract class PassiveAbility
    {
        internal readonly string Id;
        internal readonly string Token;
        internal readonly string IconFile;
        internal AbilityClass Class;
        internal Sprite Icon;
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<float> _adrenalineChance;
        private ConfigEntry<float> _adrenalineAmount;

        protected PassiveAbility(string id, string iconFile)
        {
            Id = id;
            // With the id "SoulHarvest" the token is "quaveto_pa_soulharvest"; the name and
            // summary tokens are built from it.
            Token = "quaveto_pa_" + id.ToLowerInvariant();
            IconFile = iconFile;
        }

        /// <summary>Its translation token, for objects whose name reads one.</summary>
        internal string Name => "$" + Token;

        /// <summary>The token of its one-line description.</summary>
        internal string Summary => "$" + Token + "_desc";

        /// <summary>
        /// Before Bind runs, the passive counts as enabled.
        /// </summary>
        internal bool On => _enabled == null || _enabled.Value;

        protected abstract string English { get; }
        protected abstract string Russian { get; }
        protected abstract string SummaryEn { get; }
        protected abstract string SummaryRu { get; }

        /// <summary>Seconds shown for the passive; 0 where there are none.</summary>
        internal virtual float ShownSeconds => 0f;

        /// <summary>Seconds of the trigger's cooldown left; 0 where there is none.</summary>
        internal virtual float CooldownLeft => 0f;

        /// <summary>The cooldown's length, in seconds; 0 where there is none.</summary>
        internal virtual float CooldownTotal => 0f;

        internal void Bind(ConfigFile config, string section, ref int order)
        {
            _enabled = ConfigCategories.BindConfig(config, section, "PassiveEnabled", true,
                "EN: When true, the class's passive ability «" + English + "» works while its amulet is worn. RU: Если true, пассивное умение класса «" + Russian + "» действует, пока надет амулет.",
                true, order++, null, null, null);
            _adrenalineChance = ConfigCategories.BindConfig(config, section, "PassiveAdrenalineChance", DefaultAdrenalineChance,
                "EN: Percent chance that the passive's trigger (a shot, a hit, a spell) puts adrenaline into the amulet. RU: Шанс в процентах, что срабатывание пассивки (выстрел, удар, заклинание) вернёт адреналин в амулет.",
                true, order++, new AcceptableValueRange<float>(0f, 100f), null, null);
            _adrenalineAmount = ConfigCategories.BindConfig(config, section, "PassiveAdrenalineAmount", 10f,
                "EN: Adrenaline put into the amulet when that chance comes up. RU: Сколько адреналина возвращается в амулет, когда шанс выпал.",
                true, order++, new AcceptableValueRange<float>(0f, 200f), null, null);
            // The shared settings are bound first, so each subclass's own settings follow them in
            // the display order.
            BindExtra(config, section, ref order);
        }

        protected virtual void BindExtra(ConfigFile config, string section, ref int order)
        {
        }

        /// <summary>Its two lines: its name and its one-line description.</summary>
        internal void AddTexts()
        {
            Shared.AddText(Token, English, Russian);
            Shared.AddText(Token + "_desc", SummaryEn, SummaryRu);
        }

        /// <summary>It works while worn: the local player, its class, abilities on, and the class's amulet equipped.</summary>
        internal bool ActiveFor(Character character)
        {
            Player player = character as Player;
            // It only ever applies to the local player. It is also off while the class's talents
            // are on, so the amulet passive and the talents never both apply.
            if (player == null || player != Player.m_localPlayer || !On || Class == null || !Class.On || !Abilities.Enabled || ClassTalents.IsOn(Class))
            {
                return false;
            }
            // The amulet equipped must belong to this class, and the passive must be unlocked by
            // level.
            return Abilities.Equipped(player, out _) == Class && Levels.PassiveOpen(this);
        }

        /// <summary>Rolls the passive's own adrenaline chance.</summary>
        internal void RollAdrenaline(Player player)
        {
            float chance = _adrenalineChance?.Value ?? DefaultAdrenalineChance;
            // A chance of 0 never rolls and never consumes a random value.
            if (chance > 0f && UnityEngine.Random.value * 100f < chance)
            {
                Abilities.AddCharge(player, _adrenalineAmount?.Value ?? 10f);
            }
        }

        /// <summary>Rolls a chance written in percent, scaled by the boost and capped at 100.</summary>
        protected static bool Roll(ConfigEntry<float> percent, float fallback, float boost = 1f)
        {
            // A boost can raise the chance, but never past 100; 25% with a boost of 2 gives 50%,
            // and 60% with a boost of 2 gives 100%.
            return UnityEngine.Random.value * 100f < Mathf.Min(100f, (percent?.Value ?? fallback) * boost);
        }

        /// <summary>
        /// The boost is read each time it is used, so a gem change applies at once.
        /// </summary>
        internal float Boost => Gems.PassiveBoost(Class?.Id);
        protected abstract float DefaultAdrenalineChance { get; }
    }
}

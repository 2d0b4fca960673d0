/*
 * Gives the tank a timed armor bonus and gives nearby players faster stamina regeneration, on the
 * ability's own cooldown. Register builds a single TankAllyEffect status effect and adds it
 * through Jotunn. Each activation hands that effect to nearby players through TankAllyEffect.Give,
 * with the duration, the tank's armor percent, no armor for the others, and the stamina percent.
 * Numbers turns the same settings into the tooltip text, using the tank's current gear armor.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    // A timed cry on its own cooldown: the tank gets a share of its gear armor on top, and every player
    // within the radius (the tank too) regenerates stamina faster.
    internal sealed class BattleCry : Ability
    {
        internal BattleCry() : base("BattleCry", "ability_battle_cry") { }

        protected override float DefaultCost => 40f;
        protected override float DefaultCooldown => 25f;
        protected override bool OwnCooldown => true;
        protected override string English => "Battle Cry";
        protected override string Russian => "Боевой клич";

        /// <summary>
        /// One status effect is shared by every instance. Register creates it once, and Activate
        /// refuses to run until it exists.
        /// </summary>
        private static TankAllyEffect _effect;

        /// <summary>
        /// These clamps repeat the config ranges, so a value edited out of range is still held in
        /// bounds. Until BindExtra has run, the defaults are used.
        /// </summary>
        private float Seconds => Mathf.Clamp(_seconds?.Value ?? 20f, 1f, 120f);
        private float Radius => Mathf.Clamp(_radius?.Value ?? 15f, 1f, 60f);
        private float ArmorPercent => Mathf.Clamp(_armor?.Value ?? 15f, 0f, 200f);
        private float StaminaPercent => Mathf.Clamp(_stamina?.Value ?? 20f, 0f, 500f);

        private ConfigEntry<float> _seconds;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _armor;
        private ConfigEntry<float> _stamina;

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _seconds = ConfigCategories.BindConfig(config, section, "BattleCrySeconds", 20f, "EN: Seconds the cry lasts. RU: Сколько секунд действует клич.", true, order++, new AcceptableValueRange<float>(1f, 120f), null, null);
            _radius = ConfigCategories.BindConfig(config, section, "BattleCryRadius", 15f, "EN: Meters around the tank within which players hear it (the tank too). RU: В скольких метрах от танка игроки его слышат (и сам танк).", true, order++, new AcceptableValueRange<float>(1f, 60f), null, null);
            _armor = ConfigCategories.BindConfig(config, section, "BattleCryArmorPercent", 15f, "EN: Percent of his own gear armor the tank gets on top. RU: Сколько процентов брони своих вещей танк получает сверху.", true, order++, new AcceptableValueRange<float>(0f, 200f), null, null);
            _stamina = ConfigCategories.BindConfig(config, section, "BattleCryStaminaPercent", 20f, "EN: Percent faster stamina regeneration of every player who hears it. RU: На сколько процентов быстрее восстанавливается выносливость у всех, кто его слышит.", true, order++, new AcceptableValueRange<float>(0f, 500f), null, null);
        }

        internal override void Register()
        {
            // Skips a second registration so the same effect is not added to the item manager
            // twice.
            if (_effect != null) return;
            _effect = ScriptableObject.CreateInstance<TankAllyEffect>();
            _effect.name = "SE_QUAVETO_BattleCry";
            _effect.m_name = Name;
            _effect.m_icon = Abilities.LoadIcon("talent_battle_cry") ?? Icon;
            // This is only a starting value. Give always passes a level of at least 1, and
            // SetLevel then replaces m_ttl with the encoded duration.
            _effect.m_ttl = 20f;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(_effect, false));
        }

        internal override string Numbers(Player player)
        {
            // Worked example: 80 gear armor at 15% shows +12 armor, because Round(80 × 15 / 100) =
            // 12.
            float gearArmor = ShieldWall.GearArmor(player);
            return string.Format(Levels.L("{0} s: you +{1} armor ({2}% of your gear's {3}); every player within {4} m (you too) +{5}% stamina regeneration.", "{0} с: вам +{1} брони ({2}% от {3} брони вещей); всем игрокам в {4} м (и вам) +{5}% восстановления выносливости."),
                Levels.Num(Seconds), Mathf.Round(gearArmor * ArmorPercent / 100f), Levels.Num(ArmorPercent),
                Mathf.Round(gearArmor), Levels.Num(Radius), Levels.Num(StaminaPercent));
        }

        internal override bool Activate(Player player)
        {
            if (_effect == null) return false;
            // Give packs the duration and armor into the effect level as tenths of a second plus
            // the armor percent times 10000. For 20 s and 15%, the level is 200 + 15 × 10000 =
            // 150200, and SetLevel decodes it back to 20 s and 0.15. The stamina percent goes in
            // as the skill level, so 20% gives a regeneration multiplier of 1.2. Other players get
            // 0% armor.
            TankAllyEffect.Give(player, _effect.NameHash(), Radius, Seconds, ArmorPercent, 0f, StaminaPercent);
            AbilityFx.Play(player.GetCenterPoint(), player.transform.rotation, new[] { "fx_GP_Activation", "sfx_goblinbrute_shout" });
            return true;
        }
    }
}

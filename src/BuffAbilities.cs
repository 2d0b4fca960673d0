/*
 * Defines two ultimate buff abilities for the swordsman, both built on BuffAbility. Each one binds
 * its synced config entries, fills in the status effect in Configure, and describes itself for the
 * loadout card. The constructor stores the instance in a static field, so static members can reach
 * the config; before that they return false or fall back to defaults. Blade Dance answers a parry
 * through Parried, which checks that the dance is on and the range is right, then hands the blow
 * to SwordsmanStrikes.Strike. Berserker Rage exposes its three clamped percents as static
 * properties and only writes its tooltip onto the effect.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>U — the ultimate Blade Dance: for its seconds every block is a parry that strikes the attacker
    /// back for a share of a normal hit of the weapon in hand, like an ability blow, and the swordsman moves faster</summary>
    internal sealed class BladeDance : BuffAbility
    {
        /// <summary>How far past the attacker's radius a parry still strikes back</summary>
        private const float CounterReach = 4f;

        /// <summary>
        /// The constructor sets this, and the static members read the config through it. While it
        /// is null, IsDancing returns false, so Parried returns early.
        /// </summary>
        private static BladeDance _instance;

        /// <summary>
        /// Stays null until BindBuff runs. Until then Counter falls back to 1, which is a full
        /// normal hit.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<float> _counter;

        /// <summary>
        /// Stays null until BindBuff runs. Until then SpeedPercent falls back to 15.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<float> _speed;

        /// <summary>
        /// Each construction replaces the stored instance, so the static members follow the newest
        /// one.
        /// </summary>
        internal BladeDance() : base("BladeDance", "ability_blade_dance") => _instance = this;

        protected override float DefaultCost => 100f;

        protected override float DefaultCooldown => 40f;

        protected override float DefaultSeconds => 10f;

        protected override string English => "Blade Dance";

        protected override string Russian => "Танец клинков";

        protected override string[] StartEffects => new[] { "fx_GP_Activation", "fx_shield_start" };

        /// <summary>
        /// This is a share of a normal hit: 1 means a whole hit and 0.5 means half. The value is
        /// clamped to 0–10, the same range the config entry declares.
        /// </summary>
        private float Counter => Mathf.Clamp(_counter?.Value ?? 1f, 0f, 10f);

        /// <summary>
        /// The value is clamped to 0–200. When unbound it falls back to 15.
        /// </summary>
        private float SpeedPercent => Mathf.Clamp(_speed?.Value ?? 15f, 0f, 200f);

        /// <summary>True while the swordsman's dance of blades lasts</summary>
        internal static bool IsDancing(Player player) => _instance != null && player != null && _instance.IsOn(player);

        /// <summary>
        /// Each entry takes the current order and then bumps it. If order comes in as 5, the
        /// counter entry gets 5, the speed entry gets 6, and the caller sees 7.
        /// </summary>
        protected override void BindBuff(ConfigFile config, string section, ref int order)
        {
            _counter = ConfigCategories.BindConfig(config, section,
                "BladeDanceCounter", 1f,
                "EN: The answer to every parry as a share of a normal hit of the weapon in hand, grown like an ability blow. RU: Ответный удар на каждое парирование в долях обычного удара оружием в руке, растёт как удар способности.",
                synced: true, order++, new AcceptableValueRange<float>(0f, 10f));
            _speed = ConfigCategories.BindConfig(config, section,
                "BladeDanceSpeedPercent", 15f,
                "EN: Percent faster movement while the dance lasts. RU: На сколько процентов быстрее передвижение, пока длится танец.",
                synced: true, order++, new AcceptableValueRange<float>(0f, 200f));
        }

        /// <summary>
        /// The speed modifier is a fraction, so 15 percent becomes 0.15. The tooltip shows Counter
        /// as a percent, so a counter of 1 reads 100%.
        /// </summary>
        protected override void Configure(SE_Stats effect, Player player)
        {
            effect.m_speedModifier = SpeedPercent / 100f;
            effect.m_tooltip = string.Format(Levels.L(
                "Every block is a parry and strikes back for {0}% of a blow; moves {1}% faster",
                "Каждый блок — парирование и ответный удар на {0}% удара; передвижение на {1}% быстрее"),
                Levels.Num(Counter * 100f), Levels.Num(SpeedPercent));
        }

        /// <summary>
        /// Gives the same numbers as the tooltip plus Duration. Levels.L picks between the two
        /// built strings.
        /// </summary>
        internal string Text() => Levels.L(
            "Ultimate: for " + Levels.Num(Duration) + " s every block is a parry, and every parry strikes the " +
            "attacker back for " + Levels.Num(Counter * 100f) + "% of a blow; " + Levels.Num(SpeedPercent) + "% faster movement.",
            "Ульта: " + Levels.Num(Duration) + " с каждый блок — парирование, и каждое парирование бьёт атакующего на " +
            Levels.Num(Counter * 100f) + "% удара; передвижение на " + Levels.Num(SpeedPercent) + "% быстрее.");

        /// <summary>The parry strike's number for the loadout card: the level of the weapon in hand, the inherited factor</summary>
        internal override string Numbers(Player player)
        {
            // When TankNumbers.Hit fails, the card shows its out text instead of a number.
            if (!TankNumbers.Hit(player, out ItemDrop.ItemData weapon, out float level, out string blocked))
            {
                return blocked;
            }
            // The answer is level × AbilityFactor × Power × Counter. For example, level 20, factor
            // 1.5, power 1 and counter 1 give 30 before TalentNumbers.N formats it.
            return string.Format(Levels.L("The answer to a parry: {0}.", "Ответ на парирование: {0}."),
                TalentNumbers.N(level * Abilities.AbilityFactor(player, weapon) * Power * Counter));
        }

        /// <summary>Called when the swordsman's block turns an attack into a parry: strikes the attacker back</summary>
        internal static void Parried(Player player, Character attacker)
        {
            // IsDancing comes first, so when _instance is null the || chain stops before
            // _instance.Counter is read. The reach grows with the attacker's size: with a radius
            // of 1, an attacker within 5 units is struck back, while one at 6 units is not.
            if (!IsDancing(player) || _instance.Counter <= 0f ||
                Vector3.Distance(attacker.transform.position, player.transform.position) >
                CounterReach + attacker.GetRadius())
            {
                return;
            }
            // This is the unit vector from the swordsman toward the attacker, used as the
            // direction of the strike.
            Vector3 direction = (attacker.transform.position - player.transform.position).normalized;
            // The configured share and the ability's Power go to the shared strike helper, which
            // works out the blow itself.
            SwordsmanStrikes.Strike(player, attacker, _instance.Counter, _instance.Power,
                direction, 0f, 0, 0, 0f);
        }
    }

    /// <summary>U — the ultimate Berserker Rage: increases the damage, the speed, and the lifesteal of the
    /// swordsman's melee attacks for its seconds</summary>
    internal sealed class BerserkerRage : BuffAbility
    {
        /// <summary>
        /// The constructor sets this. The static percent properties and IsRaging read the config
        /// through it, and fall back to their defaults or false while it is null.
        /// </summary>
        private static BerserkerRage _instance;

        /// <summary>
        /// Stays null until BindBuff runs. Until then DamagePercent falls back to 25.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<float> _damage;

        /// <summary>
        /// Stays null until BindBuff runs. Until then SpeedPercent falls back to 15.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<float> _speed;

        /// <summary>
        /// Stays null until BindBuff runs. Until then LifestealPercent falls back to 5.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<float> _lifesteal;

        /// <summary>
        /// Each construction replaces the stored instance.
        /// </summary>
        internal BerserkerRage() : base("BerserkerRage", "ability_berserker_rage") => _instance = this;

        protected override float DefaultCost => 100f;

        protected override float DefaultCooldown => 40f;

        protected override float DefaultSeconds => 12f;

        protected override string English => "Berserker Rage";

        protected override string Russian => "Ярость берсерка";

        protected override string[] StartEffects => new[] { "fx_GP_Activation", "vfx_HealthUpgrade" };

        /// <summary>Percent more player melee damage while the rage lasts</summary>
        internal static float DamagePercent => Mathf.Clamp(_instance?._damage?.Value ?? 25f, 0f, 500f);

        /// <summary>Percent faster melee attacks while the rage lasts</summary>
        internal static float SpeedPercent => Mathf.Clamp(_instance?._speed?.Value ?? 15f, 0f, 200f);

        /// <summary>Percent of a melee blow's damage, before the target's armor, healed to the swordsman</summary>
        internal static float LifestealPercent => Mathf.Clamp(_instance?._lifesteal?.Value ?? 5f, 0f, 100f);

        /// <summary>True while the swordsman's ultimate rage lasts</summary>
        internal static bool IsRaging(Player player) => _instance != null && player != null && _instance.IsOn(player);

        /// <summary>
        /// The three entries take consecutive order values, damage first, then speed, then
        /// lifesteal. If order comes in as 2, the caller sees 5.
        /// </summary>
        protected override void BindBuff(ConfigFile config, string section, ref int order)
        {
            _damage = ConfigCategories.BindConfig(config, section,
                "BerserkerRageDamagePercent", 25f,
                "EN: Percent more melee damage while the rage lasts. RU: На сколько процентов больше урон ближнего боя, пока длится ярость.",
                synced: true, order++, new AcceptableValueRange<float>(0f, 500f));
            _speed = ConfigCategories.BindConfig(config, section,
                "BerserkerRageSpeedPercent", 15f,
                "EN: Percent faster melee attacks while the rage lasts. RU: На сколько процентов быстрее атаки ближнего боя, пока длится ярость.",
                synced: true, order++, new AcceptableValueRange<float>(0f, 200f));
            _lifesteal = ConfigCategories.BindConfig(config, section,
                "BerserkerRageLifestealPercent", 5f,
                "EN: Percent of a melee blow's damage (before the target's armor) that heals the swordsman while the rage lasts. RU: Сколько процентов урона удара ближнего боя (до брони цели) лечит мечника, пока длится ярость.",
                synced: true, order++, new AcceptableValueRange<float>(0f, 100f));
        }

        /// <summary>
        /// Unlike Blade Dance, this sets only the tooltip on the effect. Its damage, speed and
        /// lifesteal stay in the static properties and are not written onto the effect here.
        /// </summary>
        protected override void Configure(SE_Stats effect, Player player)
        {
            // The three percents are shown as clamped. A config of 600 damage would read +500%.
            effect.m_tooltip = string.Format(Levels.L(
                "Melee damage +{0}%, attacks {1}% faster, blows heal {2}% of their damage",
                "Урон ближнего боя +{0}%, атаки на {1}% быстрее, удары лечат на {2}% урона"),
                Levels.Num(DamagePercent), Levels.Num(SpeedPercent), Levels.Num(LifestealPercent));
        }

        /// <summary>
        /// Reads the static properties, so before binding the text shows the defaults of 25, 15 and
        /// 5 percent. Numbers returns this whole text for the loadout card.
        /// </summary>
        internal string Text() => Levels.L(
            "Ultimate: for " + Levels.Num(Duration) + " s melee damage +" + Levels.Num(DamagePercent) + "%, melee " +
            "attacks " + Levels.Num(SpeedPercent) + "% faster, and every melee blow heals " +
            Levels.Num(LifestealPercent) + "% of its damage.",
            "Ульта: " + Levels.Num(Duration) + " с урон ближнего боя +" + Levels.Num(DamagePercent) + "%, атаки " +
            "ближнего боя на " + Levels.Num(SpeedPercent) + "% быстрее, каждый удар ближнего боя лечит на " +
            Levels.Num(LifestealPercent) + "% своего урона.");

        /// <summary>The loadout card shows the whole ability text</summary>
        internal override string Numbers(Player player) => Text();
    }
}

using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    // Ability "Бронебойный болт": the next bolt looks like a ballista bolt and pierces;
    // the target's resistances do not count, immunities do.
    internal sealed class PiercingBolt : ArmedBolt
    {
        internal PiercingBolt() : base("PiercingBolt", "ability_piercing_bolt")
        {
        }

        protected override float DefaultCost => 50f;
        protected override float DefaultCooldown => 20f;
        protected override string English => "Armor-Piercing Bolt";
        protected override string Russian => "Бронебойный болт";

        internal override string Numbers(Player player)
        {
            // Bolt supplies the damage already scaled as the ability's bolt, or an early text when
            // there is none.
            if (!TalentNumbers.Bolt(player, this, out float damage, out string early)) return early;
            return string.Format(
                Levels.L("The target: {0}; its resistances do not count (immunity does).", "Цель: {0}; её сопротивления не действуют (неуязвимость действует)."),
                TalentNumbers.N(damage));
        }

        // Своих настроек нет.
        protected override void BindBolt(ConfigFile config, string section, ref int order)
        {
        }

        // Болт помечается пробивающим и получает облик болта баллисты.
        protected override void Apply(Projectile bolt)
        {
            // The Piercing mark is what makes resistances not count; immunity is still kept, as
            // the tooltip text says.
            TalentBolts.Mark(bolt).Piercing = true;
            // Only the look of the bolt changes; the 1f is passed to ProjectileLooks.Set as is.
            ProjectileLooks.Set(bolt, ProjectileLooks.BallistaBolt(), 1f);
        }
    }
}

/*
 * Base for the two barrage ultimates. Activation asks RapidReload to switch on this instance's
 * variant for the player. The ability counts as armed only while rapid reload is on for that
 * player and the shared RapidReload.Variant equals this variant. Numbers builds the tooltip from
 * the same shot power as other talents, scaled by the ability factor.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    // "Огненный шквал"/"Ледяной шквал" (ульты): активация включает вариант быстрой перезарядки;
    // вариант 1 — разрывные болты, вариант 2 — ледяные.
    internal abstract class BarrageUlt : Ability
    {
        private readonly int _variant;

        protected BarrageUlt(string id, string iconFile, int variant) : base(id, iconFile)
        {
            _variant = variant;
        }

        protected override float DefaultCost => 100f;
        protected override float DefaultCooldown => 60f;

        internal override bool Activate(Player player) =>
            RapidReload.ActivateVariant(player, _variant);

        internal override bool IsArmed(Player player) =>
            RapidReload.IsOnFor(player) && RapidReload.Variant == _variant;

        internal override string Numbers(Player player)
        {
            if (!TalentNumbers.Shot(player, out ItemDrop.ItemData weapon, out float power, out string early)) return early;
            power *= Abilities.AbilityFactor(player, weapon);
            // Variant 1 describes the bolt with ExplosiveBolt's blast text. Any other variant uses
            // FrostBolt's hit text. A missing instance gives null, which prints as empty text
            // below.
            string effect = _variant == 1 ? ExplosiveBolt.Instance?.BlastText(power) : FrostBolt.Instance?.HitText(power);
            // Full shot gaps that fit in the barrage, plus one. For example, 5 s with a 0.6 s gap
            // gives floor(8.33) + 1 = 9 bolts.
            int bolts = Mathf.FloorToInt(RapidReload.BarrageSeconds / RapidReload.ShotGap) + 1;
            return string.Format(
                Levels.L("{0} s, a shot no sooner than every {1} s: up to {2} bolts. Each bolt: {3}",
                    "{0} с, выстрел не чаще раза в {1} с: до {2} болтов. Каждый болт: {3}"),
                Levels.Num(RapidReload.BarrageSeconds), Levels.Num(RapidReload.ShotGap), bolts, effect ?? string.Empty);
        }
    }
}

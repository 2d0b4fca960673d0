/*
 * Activate takes the caster's position once, collects enemies within the radius, and gives each a
 * separate frost hit carrying the Deep Frost status. It then plays the nova effects once at that
 * point. The radius, damage share and per-rank radius are bound in BindExtra. Each read falls back
 * to its default, so the ability still works if binding has not run.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVETO
{
    // Mage ability: frost damage to every enemy around the caster, with the
    // Deep Frost status on each hit. The radius grows with the rank.
    internal sealed class FrostNova : Ability
    {
        /// <summary>
        /// Null until BindExtra runs. Every read falls back to the matching default.
        /// </summary>
        ConfigEntry<float> _radius, _damage, _radiusPerRank;

        internal FrostNova() : base("FrostNova", "ability_frost_nova") { }

        /// <summary>
        /// Defaults passed to the base Ability: a charge cost of 40 and a 12-second cooldown.
        /// </summary>
        protected override float DefaultCost => 40f;
        protected override float DefaultCooldown => 12f;
        protected override float DefaultDamagePerRank => 10f;
        protected override string English => "Frost Nova";
        protected override string Russian => "Ледяная волна";

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _radius = ConfigCategories.BindConfig(config, section, "FrostNovaRadius", 6f,
                "EN: Radius of the frost ring in meters. " +
                "RU: Радиус ледяного кольца в метрах.",
                true, order++, new AcceptableValueRange<float>(2f, 20f));
            _damage = ConfigCategories.BindConfig(config, section, "FrostNovaDamage", 0.5f,
                "EN: Frost damage as a share of the spell power: the mage's typical damage at the staff's tier (240 for a Mistlands staff), grown by the staff's quality and cut when the staff is above the amulet. " +
                "RU: Урон морозом в долях силы заклинаний: типичного урона мага на тире посоха (240 для посоха Туманных земель) с учётом качества посоха и среза, если посох выше амулета.",
                true, order++, new AcceptableValueRange<float>(0.05f, 5f));
            // The per-rank radius step, read through PerRank in Activate and for the upgrade text.
            _radiusPerRank = BindPerRank(config, section, ref order, "RadiusPerRank", 1f,
                "this many meters more radius.", "столько метров к радиусу.", 10f);
        }

        /// <summary>
        /// Upgrade text for a level. With 1 m per rank, level 3 reads "+3 m radius".
        /// </summary>
        protected override void UpgradeParts(System.Collections.Generic.List<string> parts, int level)
        {
            parts.Add(string.Format(
                Levels.L("+{0} m radius", "+{0} м радиуса"),
                Levels.Num((_radiusPerRank?.Value ?? 1f) * level)));
        }

        internal override bool Activate(Player player)
        {
            Vector3 origin = player.transform.position;
            // The configured base radius plus whatever PerRank yields for the current rank.
            float radius = (_radius?.Value ?? 6f) + PerRank(_radiusPerRank, 1f);
            // Damage is spell power × Power × share. A spell power of 240 with a share of 0.5
            // gives 120, before Power and the skill roll.
            float amount = Abilities.SpellPower(player) * Power * (_damage?.Value ?? 0.5f);
            int status = FrostBolt.DeepFrostHash;
            foreach (Character target in AbilityHits.EnemiesAround(player, origin, radius))
            {
                // The skill factor is rolled per target, so each enemy gets its own damage.
                var types = new HitData.DamageTypes
                {
                    m_frost = amount * player.GetRandomSkillFactor(Skills.SkillType.ElementalMagic)
                };
                HitData hit = AbilityHits.Make(player, types,
                    Skills.SkillType.ElementalMagic, 30f, player.GetCurrentWeapon());
                hit.m_point = target.GetCenterPoint();
                // The hit direction points from the nova centre out to the target.
                hit.m_dir = (target.transform.position - origin).normalized;
                hit.m_statusEffectHash = status;
                target.Damage(hit);
            }

            AbilityFx.Play(origin, player.transform.rotation,
                "fx_DvergerMage_Nova_start", "fx_DvergerMage_Nova_ring", "sfx_dverger_ice_aoe_start");
            // Returns true whether or not any enemy was in range.
            return true;
        }
    }
}

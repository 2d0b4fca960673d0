/*
 * Two spells that share one damage rule: spell power from Abilities.SpellPower, times the base
 * class's Power, times a configured share. FrostNova hits every enemy within its radius of the
 * mage with frost damage carrying the deep-frost status hash. Meteor aims a point and hands it to
 * DropAt, which builds one blunt-plus-fire hit and gives it to SkyStrike.Drop. DropAt can also be
 * called with its own share and without the rank bonuses. Every config read falls back to the same
 * default as its bind, so the spells work before BindExtra has run.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>Frost Nova: frost damage to every enemy around the mage, carrying the deep-frost status
    /// effect.</summary>
    internal sealed class FrostNova : Ability
    {
        /// <summary>
        /// Null until BindExtra binds them; each read uses a ?? fallback that matches the bound
        /// default.
        /// </summary>
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _radiusPerRank;

        internal FrostNova() : base("FrostNova", "ability_frost_nova")
        {
        }

        protected override float DefaultCost { get { return 40f; } }
        protected override float DefaultCooldown { get { return 12f; } }
        protected override float DefaultDamagePerRank { get { return 10f; } }
        protected override string English { get { return "Frost Nova"; } }
        protected override string Russian { get { return "Ледяная волна"; } }

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _radius = ConfigCategories.BindConfig(config, section, "FrostNovaRadius", 6f,
                "EN: Radius of the frost ring in meters. RU: Радиус ледяного кольца в метрах.",
                true, order++, new AcceptableValueRange<float>(2f, 20f));
            // Worked example: with spell power 240, Power 1 and the default 0.5, each enemy takes
            // 120 frost before the skill roll.
            _damage = ConfigCategories.BindConfig(config, section, "FrostNovaDamage", 0.5f,
                "EN: Frost damage as a share of the spell power: the mage's typical damage at the staff's"
                + " tier (240 for a Mistlands staff), grown by the staff's quality and cut when the staff"
                + " is above the amulet. RU: Урон морозом в долях силы заклинаний: типичного урона мага на"
                + " тире посоха (240 для посоха Туманных земель) с учётом качества посоха и среза, если"
                + " посох выше амулета.",
                true, order++, new AcceptableValueRange<float>(0.05f, 5f));
            _radiusPerRank = BindPerRank(config, section, ref order, "RadiusPerRank", 1f,
                "this many meters more radius.",
                "столько метров к радиусу.", 10f);
        }

        protected override void UpgradeParts(List<string> parts, int level)
        {
            // The tooltip shows the per-rank meters times the level, so a level of 3 with the
            // default 1 reads "+3 m radius".
            parts.Add(string.Format(Levels.L("+{0} m radius", "+{0} м радиуса"),
                Levels.Num((_radiusPerRank?.Value ?? 1f) * level)));
        }

        internal override bool Activate(Player player)
        {
            var center = player.transform.position;
            // The base radius plus whatever PerRank makes of the per-rank entry, so ranks widen
            // the ring on top of the config value.
            var range = (_radius?.Value ?? 6f) + PerRank(_radiusPerRank, 1f);
            // Computed once for the whole cast; only the skill roll below differs per enemy.
            var damage = Abilities.SpellPower(player) * Power * (_damage?.Value ?? 0.5f);
            var skill = Skills.SkillType.ElementalMagic;
            // Borrowed from FrostBolt, so the nova applies the same deep-frost effect on hit.
            int hash = FrostBolt.DeepFrostHash;
            foreach (var enemy in AbilityHits.EnemiesAround(player, center, range))
            {
                // A fresh DamageTypes and skill roll per enemy, so two enemies can take different
                // amounts.
                var types = new HitData.DamageTypes { m_frost = damage * player.GetRandomSkillFactor(skill) };
                var hit = AbilityHits.Make(player, types, skill, 30f, player.GetCurrentWeapon());
                hit.m_point = enemy.GetCenterPoint();
                // Pushes each enemy away from the mage; an enemy standing exactly at the center
                // gets a zero direction.
                hit.m_dir = (enemy.transform.position - center).normalized;
                hit.m_statusEffectHash = hash;
                enemy.Damage(hit);
            }
            // Effects and sound play even when no enemy was in range, and the cast always reports
            // success.
            AbilityFx.Play(center, player.transform.rotation,
                "fx_DvergerMage_Nova_start", "fx_DvergerMage_Nova_ring", "sfx_dverger_ice_aoe_start");
            return true;
        }
    }

    /// <summary>Meteor: a blunt-plus-fire blast dropped from the sky at a point within casting
    /// range.</summary>
    internal sealed class Meteor : Ability
    {
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _range;
        private ConfigEntry<float> _radiusPerRank;

        internal Meteor() : base("Meteor", "ability_meteor")
        {
        }

        protected override float DefaultCost { get { return 100f; } }
        protected override float DefaultCooldown { get { return 30f; } }
        protected override int DefaultCharges { get { return 1; } }
        protected override int DefaultChargeLevels { get { return 1; } }
        protected override int DefaultMaxCharges { get { return 2; } }
        protected override float DefaultDamagePerRank { get { return 10f; } }
        protected override string English { get { return "Meteor"; } }
        protected override string Russian { get { return "Метеор"; } }

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _radius = ConfigCategories.BindConfig(config, section, "MeteorRadius", 5f,
                "EN: Blast radius in meters. RU: Радиус взрыва в метрах.",
                true, order++, new AcceptableValueRange<float>(1f, 15f));
            // Allowed from 0.1 to 10 times spell power.
            _damage = ConfigCategories.BindConfig(config, section, "MeteorDamage", 1.5f,
                "EN: Damage as a share of the spell power (see FrostNovaDamage), half blunt and half"
                + " fire: 360 with a Mistlands staff. RU: Урон в долях силы заклинаний (см. FrostNovaDamage),"
                + " половина дробящим и половина огнём: 360 с посохом Туманных земель.",
                true, order++, new AcceptableValueRange<float>(0.1f, 10f));
            _range = ConfigCategories.BindConfig(config, section, "MeteorRange", 40f,
                "EN: The farthest the meteor can be called, in meters from the mage. RU: Максимальная"
                + " дальность метеора в метрах от мага.",
                true, order++, new AcceptableValueRange<float>(5f, 100f));
            _radiusPerRank = BindPerRank(config, section, ref order, "RadiusPerRank", 1f,
                "this many meters more blast radius.",
                "столько метров к радиусу взрыва.", 10f);
        }

        protected override void UpgradeParts(List<string> parts, int level)
        {
            parts.Add(string.Format(Levels.L("+{0} m radius", "+{0} м радиуса"),
                Levels.Num((_radiusPerRank?.Value ?? 1f) * level)));
        }

        internal override bool Activate(Player player)
        {
            // A missing prefab fails the cast before the activation effect plays; a direct cast
            // uses the full share and the rank bonuses.
            if (!DropAt(player, AbilityAim.Point(player, _range?.Value ?? 40f), 1f, true)) return false;
            AbilityFx.Play(player.GetCenterPoint(), player.transform.rotation, "fx_GP_Activation");
            return true;
        }

        /// <summary>The ball with the blast stats the gear's tier sets, dropped from the sky at a point;
        /// share scales the damage. False when no projectile prefab is available.</summary>
        internal bool DropAt(Player player, Vector3 target, float share, bool upgraded = false)
        {
            // The meteor projectile, or the staff's fireball when it is missing.
            var ball = PrefabManager.Instance?.GetPrefab("projectile_meteor")
                ?? PrefabManager.Instance?.GetPrefab("staff_fireball_projectile");
            // With neither prefab present, nothing is dropped and no damage is built.
            if (ball == null) return false;
            // Worked example: spell power 240, Power 1, default 1.5, share 1 and a skill factor of
            // 1 give 360, which matches the config text.
            var damage = Abilities.SpellPower(player) * (upgraded ? Power : 1f)
                * (_damage?.Value ?? 1.5f) * share
                * player.GetRandomSkillFactor(Skills.SkillType.ElementalMagic);
            // Split evenly, so the 360 above becomes 180 blunt and 180 fire.
            var types = new HitData.DamageTypes { m_blunt = damage / 2f, m_fire = damage / 2f };
            var hit = AbilityHits.Make(player, types, Skills.SkillType.ElementalMagic, 80f,
                player.GetCurrentWeapon());
            // Only upgraded drops add the per-rank radius; other callers get the configured base
            // radius.
            float radius = (_radius?.Value ?? 5f) + (upgraded ? PerRank(_radiusPerRank, 1f) : 0f);
            // The radius computed above is handed to SkyStrike.Drop, which does the drop and the
            // blast; the current weapon is passed here as well as to the hit.
            SkyStrike.Drop(ball, target, 0.2f, hit, player.GetCurrentWeapon(), null, radius, 32f, 38f);
            return true;
        }
    }

}

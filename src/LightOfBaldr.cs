using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // Light of Baldr, the priest's amulet. A heavy swing that comes down 1 m ahead of the
    // player: blunt damage to every enemy in the radius, a little spirit damage more
    // (spirit hurts the undead, most creatures are immune), all through the usual damage
    // modifiers, so armour, resistances, block and parry all apply. Every ally in the
    // radius, the priest too, heals a share of the damage that got through, capped at a
    // part of its max health.
    internal sealed class LightOfBaldr : Ability
    {
        private ConfigEntry<float> _blunt;
        private ConfigEntry<float> _spirit;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _heal;
        private ConfigEntry<float> _healMax;

        internal LightOfBaldr() : base("LightOfBaldr", "ability_light_of_baldr") { }

        protected override float DefaultCost => 50f;
        protected override float DefaultCooldown => 12f;
        protected override float DefaultDamagePerRank => 10f;
        protected override string English => "Light of Baldr";
        protected override string Russian => "Свет Бальдра";

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _blunt = ConfigCategories.BindConfig(config, section, "LightDamage", 1f,
                "EN: Blunt damage to each enemy as a share of the power (the class's TierDamage at the amulet's tier, grown with the weapon's level). RU: Дробящий урон каждому врагу в долях силы (TierDamage класса на тире амулета, с ростом от уровня оружия).", true, order++, new AcceptableValueRange<float>(0f, 10f));
            _spirit = ConfigCategories.BindConfig(config, section, "LightSpirit", 0.5f,
                "EN: Spirit damage added, as a share of the power. Spirit hurts only the undead (most creatures are immune). RU: Добавочный урон духом в долях силы. Дух ранит только нежить (у большинства существ к нему иммунитет).", true, order++, new AcceptableValueRange<float>(0f, 10f));
            _radius = ConfigCategories.BindConfig(config, section, "LightRadius", 6f,
                "EN: Radius of the slam in meters. RU: Радиус удара в метрах.", true, order++, new AcceptableValueRange<float>(1f, 20f));
            _heal = ConfigCategories.BindConfig(config, section, "LightHeal", 10f,
                "EN: Percent of the damage dealt (after armor and resistances) every ally in the radius heals, the priest too. RU: Сколько процентов нанесённого урона (после брони и сопротивлений) лечит каждый союзник в радиусе, и сам жрец.", true, order++, new AcceptableValueRange<float>(0f, 500f));
            _healMax = ConfigCategories.BindConfig(config, section, "LightHealMaxPercent", 25f,
                "EN: A slam heals each ally at most this percent of its max health, however many enemies it hits. RU: Удар лечит каждого союзника не больше чем на столько процентов его максимального здоровья, сколько бы врагов ни задел.", true, order++, new AcceptableValueRange<float>(1f, 100f));
            Shared.ForceOnce(_heal, 10f, "2.0.51c");
        }

        internal override bool Activate(Player player)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            GameObject slam = PrefabManager.Instance?.GetPrefab("bronzespear_projectile");
            // Both the caster's weapon with an attack and the slam projectile prefab are needed;
            // without either the ability does not start, so no cost or cooldown should be spent.
            if (weapon?.m_shared?.m_attack == null || slam == null)
            {
                return false;
            }

            // The swing rides the stagbreaker's sledge animation; the projectile attack
            // throws nothing (no projectiles), the slam itself lands on release.
            ItemDrop.ItemData.SharedData sledge = PrefabManager.Instance.GetPrefab("SledgeStagbreaker")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // The stagbreaker's own animation name is read from its prefab; when that prefab or
            // its attack is absent the stock sledge swing name stands in, so the swing still
            // plays.
            string animation = sledge?.m_attack != null && !string.IsNullOrEmpty(sledge.m_attack.m_attackAnimation)
                ? sledge.m_attack.m_attackAnimation : "swing_sledge";
            Attack attack = MeleeRunner.Template(weapon, animation, 1);
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackProjectile = slam;
            // Zero projectiles keeps the projectile attack from throwing anything: the attack only
            // carries the animation and the release timing, and Slam deals the damage.
            attack.m_projectiles = 0;
            attack.m_projectileBursts = 1;
            attack.m_consumeItem = false;
            // With character facing off, the attack does not take its aim from where the character
            // turned, and the slam point is taken from the transform at release.
            attack.m_useCharacterFacing = false;

            return AbilityRelease.Start(player, attack, weapon, 1f, Slam, false);
        }

        // The slam point: 1 m ahead of the player.
        private void Slam(Player player)
        {
            float radius = _radius?.Value ?? 6f;
            Vector3 point = player.transform.position + player.transform.forward * 1f;
            // Power scales both damage types, so at power 40 and the defaults the slam is 40 blunt
            // plus 20 spirit before the skill factor.
            float power = Abilities.TierPower(player) * Power;   // class tier + amulet level
            float landed = 0f;

            foreach (Character target in AbilityHits.EnemiesAround(player, point, radius))
            {
                HitData.DamageTypes damage = new HitData.DamageTypes
                {
                    m_blunt = power * (_blunt?.Value ?? 1f),
                    m_spirit = power * (_spirit?.Value ?? 0.5f)
                };
                damage.Modify(player.GetRandomSkillFactor(Skills.SkillType.Clubs));
                HitData hit = AbilityHits.Make(player, damage, Skills.SkillType.Clubs, 60f, player.GetCurrentWeapon());
                hit.m_point = target.GetCenterPoint();
                hit.m_dir = (target.transform.position - point).normalized;
                hit.m_staggerMultiplier = 3f;
                // The expected damage is taken before Damage runs, while the target's health is
                // still the one before the blow, so the clamp to remaining health measures what
                // this hit can take.
                landed += Expected(target, hit);
                target.Damage(hit);
            }

            // The heal counts the damage that got through (after armor and resistances),
            // and each ally's share is capped at a fraction of its max health.
            float reward = 0f;
            // With 200 damage landed and LightHeal at 10, each ally is offered 20 health; an ally
            // with 60 max health at the 25% cap gets at most 15.
            float healed = landed * (_heal?.Value ?? 10f) / 100f;
            // The clamp repeats the config range, so the cap stays between 1% and 100% of max
            // health even with a value from outside the bound range.
            float maxShare = Mathf.Clamp(_healMax?.Value ?? 25f, 1f, 100f) / 100f;
            // When nothing was hit, or every hit was absorbed, nobody is healed, but the reward
            // and effects still follow with a zero reward.
            if (healed > 0f)
            {
                foreach (Character ally in PriestHeal.AlliesAround(player, point, radius))
                {
                    reward += PriestHeal.Heal(player, ally, Mathf.Min(healed, ally.GetMaxHealth() * maxShare), false);
                }
            }

            PriestHeal.Reward(player, reward);
            AbilityFx.Play(point, Quaternion.identity, "vfx_sledge_hit", "fx_sledge_demolisher_hit");
            WorldFx.FlashAll(point, new Color(1f, 0.92f, 0.65f), radius * 2f, 6f, 0.5f);
        }

        // What the blow leaves in the target, by the same rules Damage uses.
        private static float Expected(Character target, HitData hit)
        {
            // The hit is cloned so resistances and armour are worked out on a copy; the hit that
            // Damage receives stays unmodified.
            HitData resolved = hit.Clone();
            resolved.ApplyResistance(target.GetDamageModifiers(), out HitData.DamageModifier _);
            resolved.ApplyArmor(target.GetBodyArmor());
            // Overkill does not count: a 300 damage blow on a target with 50 health left adds only
            // 50 to the heal pool, and negative results add nothing.
            return Mathf.Clamp(resolved.GetTotalDamage(), 0f, Mathf.Max(0f, target.GetHealth()));
        }
    }
}

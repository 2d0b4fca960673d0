/*
 * Ricochet marks an armed bolt and gives it a fire look. When the bolt first hits an enemy,
 * TalentBolts calls Bounce. Bounce spawns new projectiles from the same prefab toward the nearest
 * other enemies around that target. Each copy carries a share of the source bolt's damage plus
 * added fire, and its hit is tagged with Explosive Bolt's burn tag. Numbers builds the ability
 * text from the same config values.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using QUAVETO;
using Levels = QUAVETO.Levels;

// ── Fire Ricochet ───────────────────────────────────────────────────────────

namespace QUAVETO
{
    internal sealed class FireRicochet : ArmedBolt
    {
        /// <summary>
        /// The last constructed ability; Bounce reads its config entries through it.
        /// </summary>
        private static FireRicochet _instance;
        private ConfigEntry<int> _targets;
        private ConfigEntry<float> _range;
        private ConfigEntry<float> _share;
        private ConfigEntry<float> _fire;

        internal FireRicochet() : base("FireRicochet", "ability_fire_ricochet") { _instance = this; }

        protected override float DefaultCost => 40f;
        protected override float DefaultCooldown => 15f;
        protected override string English => "Ricochet";
        protected override string Russian => "Рикошет";

        internal override string Numbers(Player player)
        {
            float total;
            string why;
            if (!TalentNumbers.Bolt(player, this, out total, out why)) return why;
            // With a total of 100 and default settings, each bounce shows 60 plus 18 fire.
            float damage = total * Mathf.Clamp(_share?.Value ?? 0.6f, 0.05f, 3f);
            return string.Format(Levels.L(
                    "The target: {0}. Then up to {1} enemies within {2} m: {3} each + {4} fire over {5} s.",
                    "Цель: {0}. Затем до {1} врагов в {2} м: каждому {3} + {4} огнём за {5} с."),
                TalentNumbers.N(total), Mathf.Clamp(_targets?.Value ?? 2, 1, 6),
                Levels.Num(Mathf.Clamp(_range?.Value ?? 8f, 2f, 30f)),
                TalentNumbers.N(damage),
                TalentNumbers.N(damage * Mathf.Max(0f, _fire?.Value ?? 0.3f)),
                Levels.Num(ExplosiveBolt.BurnTime));
        }

        protected override void BindBolt(ConfigFile config, string section, ref int order)
        {
            _targets = ConfigCategories.BindConfig(config, section, "FireRicochetTargets", 2,
                "EN: Enemies the bolt bounces into after its target. RU: В скольких врагов болт отскакивает после цели.",
                true, order++, new AcceptableValueRange<int>(1, 6));
            _range = ConfigCategories.BindConfig(config, section, "FireRicochetRange", 8f,
                "EN: Meters around the target the bounces look for enemies. RU: В скольких метрах от цели отскок ищет врагов.",
                true, order++, new AcceptableValueRange<float>(2f, 30f));
            _share = ConfigCategories.BindConfig(config, section, "FireRicochetDamage", 0.6f,
                "EN: Damage of each bounce as a share of the bolt's. RU: Урон каждого отскока в долях урона болта.",
                true, order++, new AcceptableValueRange<float>(0.05f, 3f));
            _fire = ConfigCategories.BindConfig(config, section, "FireRicochetFire", 0.3f,
                "EN: Fire added to each bounce as a share of its damage, burned like Explosive Bolt's. RU: Огонь, добавленный к отскоку, в долях его урона; горит как у Разрывного болта.",
                true, order++, new AcceptableValueRange<float>(0f, 3f));
        }

        protected override void Apply(Projectile bolt)
        {
            TalentBolts.Mark(bolt).Ricochet = true;
            ProjectileLooks.Set(bolt, ProjectileLooks.ProjectileOf("ArrowFire"), 1f);
        }

        // After the first bolt finds its target, fly one copy into each of the nearest others within
        // range. The copy is a real bolt with no talent mark of its own, so it never branches again.
        internal static void Bounce(Projectile source, Player player, Character target)
        {
            if (_instance == null || ZNetScene.instance == null) return;
            // The prefab is found by the source bolt's object name. If it is not a registered
            // prefab with a Projectile, no bounce happens.
            GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(source.gameObject));
            if (prefab == null || prefab.GetComponent<Projectile>() == null) return;

            float range = Mathf.Clamp(_instance._range?.Value ?? 8f, 2f, 30f);
            List<Character> others = AbilityHits.EnemiesAround(player, target.GetCenterPoint(), range);
            others.Remove(target);
            Vector3 from = target.GetCenterPoint();
            // Nearest first. Squared distances give the same order as real ones without a square
            // root.
            others.Sort((a, b) => (a.GetCenterPoint() - from).sqrMagnitude
                .CompareTo((b.GetCenterPoint() - from).sqrMagnitude));

            // Capped by the enemies actually found; with none nearby, no copies are spawned.
            int count = Mathf.Min(others.Count, Mathf.Clamp(_instance._targets?.Value ?? 2, 1, 6));
            HitData.DamageTypes damage = TalentBolts.DamageOf(source);
            // With the default 0.6, a combat total of 100 becomes 60. Fire then adds 0.3 of the
            // scaled combat total, 18 in that case.
            damage.Modify(Mathf.Clamp(_instance._share?.Value ?? 0.6f, 0.05f, 3f));
            damage.m_fire += Abilities.CombatDamage(damage) * Mathf.Max(0f, _instance._fire?.Value ?? 0.3f);

            for (int i = 0; i < count; i++)
            {
                Vector3 heading = (others[i].GetCenterPoint() - from).normalized;
                // Each copy starts half a metre outside the target's radius, on the side facing
                // its next enemy.
                Vector3 point = from + heading * (target.GetRadius() + 0.5f);
                Projectile bolt = Object.Instantiate(prefab, point,
                    Quaternion.LookRotation(heading)).GetComponent<Projectile>();
                HitData hit = AbilityHits.Make(player, damage, Skills.SkillType.Crossbows, 10f,
                    player.GetCurrentWeapon());
                hit.m_hitType = ExplosiveBolt.BurnTag;
                // A copy leaves no item behind when it hits.
                bolt.m_respawnItemOnHit = false;
                // SpawningChild is true only during Setup, and the finally block clears it even if
                // Setup throws.
                SpawningChild = true;
                try
                {
                    bolt.Setup(player, heading * 60f, -1f, hit,
                        player.GetCurrentWeapon(), null);
                }
                finally { SpawningChild = false; }
                // With no gravity, the copy flies straight at 60 m/s along its heading.
                bolt.m_gravity = 0f;
                ProjectileLooks.Set(bolt, ProjectileLooks.ProjectileOf("ArrowFire"), 0.9f);
            }
        }
    }
}

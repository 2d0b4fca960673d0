/*
 * Arms the next crossbow bolt to explode: Apply scales the bolt's damage, adds fire taken from its
 * original total, gives it an area radius and a custom hit type, and merges in the impact effects
 * of the StaffFireball item's projectile. The custom hit type rides on the hit into
 * Character.RPC_Damage, where TagPatch turns it back into PlayerHit and raises Burning until the
 * call ends. While Burning is raised, BurnPatch sets the burn effect's tick interval and lifetime
 * from this ability's settings. With class talents on, CrossbowTalents supplies the shares;
 * otherwise the config entries do, and BlastText reports the same figures for display.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Разрывной болт: часть урона болта получают все в радиусе взрыва, ещё часть —
    // огнём, который горит тиками ExplosiveBoltBurnSeconds.
    internal sealed class ExplosiveBolt : ArmedBolt
    {
        /// <summary>
        /// Must match the check in TagPatch, which reads it off the hit and replaces it before the
        /// game processes the damage.
        /// </summary>
        internal const HitData.HitType BurnTag = (HitData.HitType)201;
        /// <summary>
        /// Set by the constructor, so the last instance built wins; read by Instance, BurnTime and
        /// BurnPatch.
        /// </summary>
        static ExplosiveBolt _instance;
        // Поднят, пока идёт урон от взрыва болта (Character.RPC_Damage).
        static bool Burning;

        /// <summary>
        /// All null until BindBolt runs; every read falls back to the same defaults as the
        /// bindings.
        /// </summary>
        ConfigEntry<float> _radius, _damage, _fire, _burnSeconds, _burnInterval, _firePerRank;
        /// <summary>
        /// Filled lazily on the first Apply that finds the effects, then reused for every later
        /// bolt.
        /// </summary>
        EffectList _blast;

        internal static ExplosiveBolt Instance { get { return _instance; } }
        internal ExplosiveBolt() : base("ExplosiveBolt", "ability_explosive_bolt") { _instance = this; }

        /// <summary>
        /// Clamped again on read, so values outside the ranges still land within 1–30 s and 0.25–5
        /// s.
        /// </summary>
        float BurnSeconds { get { return Mathf.Clamp(_burnSeconds?.Value ?? 6f, 1f, 30f); } }
        float BurnInterval { get { return Mathf.Clamp(_burnInterval?.Value ?? 1f, 0.25f, 5f); } }

        protected override float DefaultCost { get { return 40f; } }
        protected override float DefaultCooldown { get { return 10f; } }
        protected override int DefaultCharges { get { return 2; } }
        protected override int DefaultChargeLevels { get { return 3; } }
        protected override string English { get { return "Explosive Bolt"; } }
        protected override string Russian { get { return "Разрывной болт"; } }

        protected override void BindBolt(ConfigFile config, string section, ref int order)
        {
            _radius = ConfigCategories.BindConfig(config, section, "ExplosiveBoltRadius", 3f,
                "EN: Blast radius in meters. The Staff of Embers' fireball: 3. " +
                "RU: Радиус взрыва в метрах. У огненного шара посоха углей — 3.",
                true, order++, new AcceptableValueRange<float>(1f, 10f));
            _damage = ConfigCategories.BindConfig(config, section, "ExplosiveBoltDamage", 0.75f,
                "EN: Share of the bolt's damage that everyone in the blast takes, the target included. " +
                "RU: Доля урона болта, которую получают все во взрыве, включая саму цель.",
                true, order++, new AcceptableValueRange<float>(0.1f, 5f));
            _fire = ConfigCategories.BindConfig(config, section, "ExplosiveBoltFire", 0.25f,
                "EN: Fire damage added to the blast as a share of the bolt's damage, " +
                "burned in ticks over ExplosiveBoltBurnSeconds. With the defaults the target " +
                "takes about the bolt's normal damage (0.75 at once + 0.25 as fire) and everyone " +
                "around the same. " +
                "RU: Урон огнём, добавленный ко взрыву, в долях урона болта; сгорает тиками " +
                "за ExplosiveBoltBurnSeconds. По умолчанию цель получает примерно обычный урон " +
                "болта (0,75 сразу + 0,25 огнём), и все вокруг столько же.",
                true, order++, new AcceptableValueRange<float>(0f, 5f));
            _burnSeconds = ConfigCategories.BindConfig(config, section, "ExplosiveBoltBurnSeconds", 6f,
                "EN: Seconds the blast's fire burns. The fire damage is split " +
                "evenly into the ticks. " +
                "RU: Сколько секунд горит огонь взрыва. Урон огнём делится поровну на тики.",
                true, order++, new AcceptableValueRange<float>(1f, 30f));
            _burnInterval = ConfigCategories.BindConfig(config, section, "ExplosiveBoltBurnInterval", 1f,
                "EN: Seconds between two fire ticks: 1 over 6 s gives 6 ticks. " +
                "RU: Через сколько секунд повторяется урон огнём: 1 за 6 с даёт 6 тиков.",
                true, order++, new AcceptableValueRange<float>(0.25f, 5f));
            // Percent added per rank to the fire share; Apply and BlastText both read it through
            // PerRank.
            _firePerRank = BindPerRank(config, section, ref order, "FirePerRank", 10f,
                "this much more fire damage, in percent.", "столько процентов урона огнём сверху.", 100f);
        }

        protected override void UpgradeParts(System.Collections.Generic.List<string> parts, int level)
        {
            // With the default 10 and level 3 this shows +30% fire damage.
            parts.Add(string.Format(Levels.L("+{0}% fire damage", "+{0}% урона огнём"),
                Levels.Num((_firePerRank?.Value ?? 10f) * level)));
        }

        /// <summary>
        /// Falls back to 6 s when no instance exists.
        /// </summary>
        internal static float BurnTime { get { return _instance == null ? 6f : _instance.BurnSeconds; } }

        internal override string Numbers(Player player)
        {
            float bolt;
            string flat;
            // When TalentNumbers.Bolt returns false its flat text is shown as is; otherwise bolt
            // holds the damage used below.
            if (!TalentNumbers.Bolt(player, this, out bolt, out flat)) return flat;
            return BlastText(bolt);
        }

        /// <summary>Текст взрыва для урона болта <c>bolt</c>.</summary>
        internal string BlastText(float bolt)
        {
            float target, fire;
            // Mirrors Apply's branches: bolt 100 with the defaults and PerRank returning 0 gives
            // 75 at once and 25 fire; PerRank returning 20 raises fire to 30.
            if (ClassTalents.IsOn(Class))
            {
                float targetShare, fireShare;
                CrossbowTalents.ExplosiveShares(out targetShare, out fireShare);
                target = bolt * targetShare;
                fire = bolt * fireShare;
            }
            else
            {
                target = bolt * (_damage?.Value ?? 0.75f);
                fire = bolt * (_fire?.Value ?? 0.25f)
                    * (1f + PerRank(_firePerRank, 10f) / 100f);
            }
            return string.Format(Levels.L(
                "The target and every enemy within {0} m: {1} at once + {2} fire over {3} s.",
                "Цель и все враги в {0} м: {1} сразу + {2} огнём за {3} с."),
                Levels.Num(_radius?.Value ?? 3f), TalentNumbers.N(target), TalentNumbers.N(fire),
                Levels.Num(BurnSeconds));
        }

        protected override void Apply(Projectile bolt)
        {
            // Вид огненной стрелы, увеличенный в 1,2 раза.
            ProjectileLooks.Set(bolt, ProjectileLooks.ProjectileOf("ArrowFire"), 1.2f);
            // The total is taken before scaling, so the fire share is of the full original damage:
            // 80 total with defaults and no ranks scales the bolt to 60 and adds 20 fire on top.
            float total = ArmedBolt.CombatDamage(bolt.m_damage);
            if (ClassTalents.IsOn(Class))
            {
                float targetShare;
                float fireShare;
                CrossbowTalents.ExplosiveShares(out targetShare, out fireShare);
                bolt.m_damage.Modify(targetShare);
                bolt.m_damage.m_fire += total * fireShare;
            }
            else
            {
                bolt.m_damage.Modify(_damage?.Value ?? 0.75f);
                bolt.m_damage.m_fire += total
                    * (_fire?.Value ?? 0.25f) * (1f + PerRank(_firePerRank, 10f) / 100f);
            }

            // Radius 3 by default; the area hit skips structures and spares friendly targets.
            bolt.m_aoe = _radius?.Value ?? 3f;
            bolt.m_aoeSkipWearNTear = true;
            bolt.m_noDamageFriendly = true;
            // The tag is set only when there is fire to burn; a bolt with no fire keeps its hit
            // type and BurnPatch never touches it.
            if (bolt.m_damage.m_fire > 0f)
                bolt.m_hitType = BurnTag;

            // While the lookup returns null it is retried on each bolt, and Merge then leaves the
            // bolt's own effects.
            if (_blast == null) _blast = ArmedBolt.HitEffectsOf("StaffFireball");
            bolt.m_hitEffects = ArmedBolt.Merge(bolt.m_hitEffects, _blast);
        }

        // Метка взрыва болта снимается до обработки урона; на время урона поднят Burning.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TagPatch
        {
            private static void Prefix(HitData hit)
            {
                // The custom value is replaced before the game handles the hit, so the rest of
                // RPC_Damage sees an ordinary PlayerHit.
                if (hit != null && hit.m_hitType == ExplosiveBolt.BurnTag)
                {
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    Burning = true;
                }
            }
            /// <summary>
            /// A finalizer runs even when RPC_Damage throws, so Burning cannot stay raised into
            /// unrelated hits.
            /// </summary>
            private static void Finalizer() { Burning = false; }
        }

        // Огонь от взрыва болта горит по настройкам болта.
        [HarmonyPatch(typeof(SE_Burning), "AddFireDamage")]
        private static class BurnPatch
        {
            private static void Prefix(SE_Burning __instance)
            {
                // Only burns started inside a tagged RPC_Damage call get the bolt's interval and
                // lifetime; other fire keeps the game's values.
                if (ExplosiveBolt.Burning && ExplosiveBolt._instance != null)
                {
                    __instance.m_damageInterval = ExplosiveBolt._instance.BurnInterval;
                    __instance.m_ttl = ExplosiveBolt._instance.BurnSeconds;
                }
            }
        }
    }
}

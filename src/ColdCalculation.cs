/*
 * Cold Calculation arms a bolt with extra frost and a cold mark. When that bolt first hits an
 * enemy, TalentBolts calls Queue, which stores a pending burst due after the configured delay. A
 * postfix on the local player's FixedUpdate drains due entries and runs Burst: the target freezes
 * (bosses and chieftains get deep frost instead), and a frost wave snares the other enemies
 * nearby. Static state ties this together: _instance, the last constructed ability, whose config
 * the static methods read; _freezeHash, set once by Register; and the Waiting list. The freeze can
 * only be applied after Register has run.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using QUAVETO;
using Levels = QUAVETO.Levels;

// ── Cold Calculation ────────────────────────────────────────────────────────

namespace QUAVETO
{
    internal sealed class ColdCalculation : ArmedBolt
    {
        internal const string FreezeName = "SE_QUAVETO_Freeze";
        private static ColdCalculation _instance;
        /// <summary>
        /// Zero until Register has added the freeze effect; it also blocks a second registration.
        /// </summary>
        private static int _freezeHash;
        private ConfigEntry<float> _frost;
        private ConfigEntry<float> _delay;
        private ConfigEntry<float> _freeze;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _wave;
        private ConfigEntry<float> _hold;
        private EffectList _chill;

        internal ColdCalculation() : base("ColdCalculation", "ability_cold_calculation") { _instance = this; }

        protected override float DefaultCost => 60f;
        protected override float DefaultCooldown => 20f;
        protected override string English => "Cold Calculation";
        protected override string Russian => "Холодный расчёт";

        internal override string Numbers(Player player)
        {
            float total;
            string why;
            if (!TalentNumbers.Bolt(player, this, out total, out why)) return why;
            // Every value falls back to its default while its config entry is unbound and is
            // clamped to the configured range. With a total of 100, the text shows 100 + 130 frost
            // and a wave of 50.
            return string.Format(Levels.L(
                    "The target: {0} + {1} frost; {2} s later it freezes for {3} s (bosses and chieftains are only slowed). The wave of {4} m: {5} frost to each enemy around, held {6} s.",
                    "Цель: {0} + {1} холодом; через {2} с замирает на {3} с (боссы и вожаки только замедляются). Волна {4} м: каждому врагу рядом {5} холодом, держит {6} с."),
                TalentNumbers.N(total), TalentNumbers.N(total * Mathf.Max(0f, _frost?.Value ?? 1.3f)),
                Levels.Num(Mathf.Clamp(_delay?.Value ?? 2f, 0f, 10f)),
                Levels.Num(Mathf.Clamp(_freeze?.Value ?? 4f, 0.5f, 20f)),
                Levels.Num(Mathf.Clamp(_radius?.Value ?? 5f, 1f, 20f)),
                TalentNumbers.N(total * Mathf.Max(0f, _wave?.Value ?? 0.5f)),
                Levels.Num(Mathf.Clamp(_hold?.Value ?? 1f, 0.1f, 10f)));
        }

        protected override void BindBolt(ConfigFile config, string section, ref int order)
        {
            _frost = ConfigCategories.BindConfig(config, section, "ColdCalculationFrost", 1.3f,
                "EN: Frost the bolt deals on top, as a share of its damage (1.3 = +130%). RU: Урон холодом сверху, в долях урона болта (1.3 — +130%).",
                true, order++, new AcceptableValueRange<float>(0f, 10f));
            Shared.ForceOnce(_frost, 1.3f, "2.0.66");
            _delay = ConfigCategories.BindConfig(config, section, "ColdCalculationDelay", 2f,
                "EN: Seconds after the hit before the target freezes and the wave goes. RU: Через сколько секунд после попадания цель замирает и идёт волна.",
                true, order++, new AcceptableValueRange<float>(0f, 10f));
            _freeze = ConfigCategories.BindConfig(config, section, "ColdCalculationFreezeSeconds", 4f,
                "EN: Seconds the target stays frozen. RU: Сколько секунд цель остаётся замершей.",
                true, order++, new AcceptableValueRange<float>(0.5f, 20f));
            _radius = ConfigCategories.BindConfig(config, section, "ColdCalculationRadius", 5f,
                "EN: Radius of the frost wave in meters. RU: Радиус волны мороза в метрах.",
                true, order++, new AcceptableValueRange<float>(1f, 20f));
            _wave = ConfigCategories.BindConfig(config, section, "ColdCalculationWave", 0.5f,
                "EN: Frost the wave deals to the enemies around, as a share of the bolt's damage. RU: Урон холодом волны врагам вокруг, в долях урона болта.",
                true, order++, new AcceptableValueRange<float>(0f, 5f));
            _hold = ConfigCategories.BindConfig(config, section, "ColdCalculationHoldSeconds", 1f,
                "EN: Seconds the wave holds the enemies in place. RU: На сколько секунд волна обездвиживает врагов.",
                true, order++, new AcceptableValueRange<float>(0.1f, 10f));
        }

        internal override void Register()
        {
            base.Register();
            // The freeze effect is registered only once, however many times Register runs.
            if (_freezeHash != 0) return;
            // The freeze is a copy of the game's Immobilized effect; where that is missing, a plain
            // effect that takes all speed away stands in.
            SE_Stats vanillaImmobilized = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect("Immobilized".GetStableHashCode()) as SE_Stats : null;
            FreezeEffect freeze = AbilityHits.CloneEffectAs<SE_Stats, FreezeEffect>(vanillaImmobilized, FreezeName);
            freeze.m_name = "$se_quaveto_freeze";
            freeze.m_tooltip = "$quaveto_ab_coldcalculation_desc";
            freeze.m_icon = Icon;
            freeze.m_ttl = 4f; // replaced by the level the effect is added with
            if (vanillaImmobilized == null) freeze.m_speedModifier = -1000f;
            if (ObjectDB.instance != null)
            {
                StatusEffect frost = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFrost);
                // Borrows the game's frost start visuals when that effect exists.
                if (frost != null) freeze.m_startEffects = frost.m_startEffects;
            }
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(freeze, fixReference: false));
            // Burst reads this hash; while it is zero, ordinary targets are not frozen.
            _freezeHash = freeze.NameHash();
        }

        protected override void Apply(Projectile bolt)
        {
            // The base is taken before frost is added, so the wave later scales from the bolt's
            // damage without its own frost. A 100 bolt gets +130 frost, and its wave deals 50.
            float total = CombatDamage(bolt.m_damage);
            TalentBoltMark mark = TalentBolts.Mark(bolt);
            mark.Cold = true;
            mark.ColdBase = total;
            bolt.m_damage.m_frost += total * Mathf.Max(0f, _frost?.Value ?? 1.3f);
            ProjectileLooks.Set(bolt, ProjectileLooks.ProjectileOf("ArrowFrost"), 1.2f);
            // The frost arrow's hit effects are looked up once and cached for later bolts.
            if (_chill == null) _chill = HitEffectsOf("ArrowFrost");
            bolt.m_hitEffects = Merge(bolt.m_hitEffects, _chill);
        }

        internal static void Queue(Player player, Character target, float boltDamage)
        {
            // Nothing is queued before the ability has been constructed.
            if (_instance == null) return;
            // The due time is measured on Time.time. A delay of 0 fires on the next FixedUpdate of
            // the local player.
            Waiting.Add(new Pending
            {
                Target = target,
                At = Time.time + Mathf.Clamp(_instance._delay?.Value ?? 2f, 0f, 10f),
                Base = boltDamage,
            });
        }

        private static void Burst(Player player, Pending p)
        {
            Character centre = p.Target;
            // If the target has died or is gone by the time the burst is due, neither the freeze
            // nor the wave happens.
            if (centre == null || centre.IsDead() || _instance == null) return;
            bool boss = Plugin.IsBoss(centre) || Chieftains.Is(centre);
            // Bosses and chieftains get the deep frost; any other target freezes for the set time,
            // passed as the level in tenths of a second.
            SEMan centreSm = centre.GetSEMan();
            if (centreSm != null)
            {
                // The freeze length is passed as a level in tenths of a second: 4 s becomes 40,
                // and FreezeEffect.SetLevel turns 40 back into 4 s.
                int ticks = Mathf.RoundToInt(
                    Mathf.Clamp(_instance._freeze?.Value ?? 4f, 0.5f, 20f) * 10f);
                if (boss) centreSm.AddStatusEffect(FrostBolt.DeepFrostHash, true);
                else if (_freezeHash != 0) centreSm.AddStatusEffect(_freezeHash, true, ticks);
            }
            Vector3 point = centre.transform.position;
            AbilityFx.Play(point, Quaternion.identity,
                new[] { "fx_DvergerMage_Nova_ring", "sfx_dverger_ice_aoe_start" });

            float radius = Mathf.Clamp(_instance._radius?.Value ?? 5f, 1f, 20f);
            // The wave damage comes from the stored bolt base: a base of 100 and a share of 0.5
            // give 50 frost.
            float wave = p.Base * Mathf.Max(0f, _instance._wave?.Value ?? 0.5f);
            // The hold's length rides the hit's item level, 0.1 s a unit.
            short holdTicks = (short)Mathf.RoundToInt(
                Mathf.Clamp(_instance._hold?.Value ?? 1f, 0.1f, 10f) * 10f);
            foreach (Character other in AbilityHits.EnemiesAround(player, point, radius))
            {
                // The centre target already got the freeze, so it takes no wave damage.
                if (other == centre) continue;
                bool deep = Plugin.IsBoss(other) || Chieftains.Is(other);
                HitData hit = AbilityHits.Make(player,
                    new HitData.DamageTypes { m_frost = wave }, Skills.SkillType.Crossbows, 0f,
                    player.GetCurrentWeapon());
                hit.m_point = other.GetCenterPoint();
                hit.m_dir = (other.transform.position - point).normalized;
                hit.m_dodgeable = false;
                hit.m_blockable = false;
                hit.m_skillRaiseAmount = 0f;
                // Bosses and chieftains in the wave take the frost damage but no snare.
                hit.m_statusEffectHash = deep ? 0 : SnareHash;
                // A hold of 1 s becomes an item level of 10.
                hit.m_itemLevel = holdTicks;
                other.Damage(hit);
            }
        }

        private sealed class Pending
        {
            internal Character Target;
            internal float At;
            internal float Base;
        }

        private static readonly int SnareHash = "SE_QUAVETO_Snare0".GetStableHashCode();
        /// <summary>
        /// Shared by all bursts and only ever drained by the local player.
        /// </summary>
        private static readonly List<Pending> Waiting = new List<Pending>();

        // Fires the pending burst for bolts whose target was hit at least Delay seconds ago.
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance)
            {
                if (Waiting.Count == 0 || __instance != Player.m_localPlayer) return;
                // Walking backwards lets RemoveAt drop entries without skipping the next one.
                for (int i = Waiting.Count - 1; i >= 0; i--)
                {
                    if (Waiting[i].At > Time.time) continue;
                    Pending p = Waiting[i];
                    // Removed before Burst runs, so a burst that throws is not retried on every
                    // later step.
                    Waiting.RemoveAt(i);
                    try { Burst(__instance, p); }
                    catch (System.Exception e) { Shared.Log.LogWarning("QUAVETO: Cold Calculation failed: " + e.Message); }
                }
            }
        }
    }

    // The freeze: the target's animation stands still while the effect lasts and moves again when it
    // ends. A level above zero sets its length in tenths of a second.
    internal sealed class FreezeEffect : SE_Stats
    {
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim =
            Shared.FieldRef<Character, ZSyncAnimation>("m_zanim");

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // A level of 0 keeps the preset ttl; 40 gives 4 s.
            if (itemLevel > 0) m_ttl = itemLevel / 10f;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // The animation speed is set to zero on every update, not just at the start, for as
            // long as the effect runs.
            Hold(0f);
        }

        public override void Stop()
        {
            // Normal speed is restored before the base stop runs.
            Hold(1f);
            base.Stop();
        }

        // Sets the play rate of the target's animation.
        private void Hold(float speed)
        {
            // If the m_zanim field can't be found or the character is gone, the animation is left
            // alone.
            ZSyncAnimation zanim = m_character != null && ZAnim != null ? ZAnim.Invoke(m_character) : null;
            if (zanim != null) zanim.SetSpeed(speed);
        }
    }
}

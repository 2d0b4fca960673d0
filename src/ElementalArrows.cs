/*
 * Gives bow shots a chance to fire one extra arrow whose damage is replaced by a single element,
 * either through the worn amulet or through the class's archer talents. The
 * Attack.FireProjectileBurst prefix decides the proc, raises a single-projectile shot to two, and
 * arms the shared static counters _setup and _extra. The Projectile.Setup prefix then counts the
 * projectiles being set up and rewrites only the second one's HitData. The finalizer disarms the
 * counter after the burst, even if the burst throws. A static ready-time enforces the cooldown,
 * which is reported through CooldownLeft and CooldownTotal.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>A bow shot may, by a chance written in percent, loose a second arrow whose damage is a share of the shot's, all of it frost, fire or poison
    /// (one element drawn per shot). After such an arrow the next one waits out the cooldown.</summary>
    internal sealed class ElementalArrows : PassiveAbility
    {
        internal static ElementalArrows Instance;
        private ConfigEntry<float> _chance;
        private ConfigEntry<float> _share;
        private ConfigEntry<float> _cooldown;
        /// <summary>
        /// Time.time at which the next extra arrow may fire. It is static, so it is shared rather
        /// than held per instance.
        /// </summary>
        private static float _ready;
        /// <summary>
        /// Element chosen at proc time: 0 is frost, 1 is fire, and anything else is poison.
        /// Random.Range(0, 3) on ints yields 0 to 2.
        /// </summary>
        private static int _element;

        internal ElementalArrows() : base("ElementalArrows", "passive_elemental_arrows")
        {
            Instance = this;
        }

        protected override string English => "Elemental Arrows";
        protected override string Russian => "Стихийные стрелы";
        protected override string SummaryEn => "25%: one more arrow at half damage (frost, fire or poison), then 3 s rest.";
        protected override string SummaryRu => "25%: ещё стрела в ½ урона (мороз, огонь или яд), затем 3 с отдыха.";
        /// <summary>
        /// Clamped again to 0–60 in case the entry holds a value outside the range; it is 3 s while
        /// unbound.
        /// </summary>
        private float Cooldown => Mathf.Clamp(_cooldown?.Value ?? 3f, 0f, 60f);

        /// <summary>
        /// With the ready time at 12.0 and Time.time at 10.5, 1.5 s are left; the result is never
        /// negative.
        /// </summary>
        internal override float CooldownLeft => Mathf.Max(0f, _ready - Time.time);
        internal override float CooldownTotal => Cooldown;
        protected override float DefaultAdrenalineChance => 25f;

        internal bool TalentActive(Character character)
        {
            Player player = character as Player;
            // The talent path also needs ElementalChance above zero, so a zero talent chance
            // switches it off.
            return player != null && player == Player.m_localPlayer && On && Class != null && ClassTalents.Active?.Class == Class && ArcherTalents.ElementalChance > 0f;
        }

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _chance = ConfigCategories.BindConfig(config, section, "PassiveArrowChance", 25f,
                "EN: Percent chance that a bow shot looses a second, elemental arrow. RU: Шанс в процентах, что выстрел из лука выпустит вторую, стихийную стрелу.",
                true, order++, new AcceptableValueRange<float>(0f, 100f), null, null);
            // A share of 0.05–3 of the shot's combat damage; 0.5 halves it.
            _share = ConfigCategories.BindConfig(config, section, "PassiveArrowDamage", 0.5f,
                "EN: Damage of the elemental arrow as a share of the shot's, all of it frost, fire or poison. RU: Урон стихийной стрелы в долях урона выстрела, весь — морозом, огнём или ядом.",
                true, order++, new AcceptableValueRange<float>(0.05f, 3f), null, null);
            _cooldown = ConfigCategories.BindConfig(config, section, "PassiveArrowCooldown", 3f,
                "EN: Seconds after an elemental arrow before the next one can come. RU: Через сколько секунд после стихийной стрелы может выйти следующая.",
                true, order++, new AcceptableValueRange<float>(0f, 60f), null, null);
        }

        private static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterRef = Shared.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponRef = Shared.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");

        /// <summary>
        /// -1 means disarmed; otherwise it counts the Projectile.Setup calls since the proc.
        /// </summary>
        private static int _setup = -1;
        /// <summary>
        /// Index of the Setup call that receives the elemental damage; 1 is the second projectile.
        /// </summary>
        private static int _extra = -1;

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class BurstPatch
        {
            /// <summary>
            /// Low priority runs this after most other prefixes, so the single-projectile check
            /// sees any change they made to m_projectiles.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Attack __instance)
            {
                // Disarmed first, so a burst that does not proc never inherits a stale count.
                _setup = -1;
                Humanoid character = CharacterRef(__instance);
                ItemDrop.ItemData weapon = WeaponRef(__instance);
                if (Instance == null || weapon?.m_shared == null || weapon.m_shared.m_skillType != Skills.SkillType.Bows || (!Instance.ActiveFor(character) && !Instance.TalentActive(character)))
                {
                    return;
                }
                // Both checks above return true only for the local Player, so this cast cannot
                // fail.
                Player owner = (Player)character;
                bool boosted = Instance.TalentActive(character);
                // Only the amulet path rolls adrenaline, and it does so on every bow shot, whether
                // or not it procs.
                if (!boosted)
                {
                    Instance.RollAdrenaline(owner);
                }
                // The talent chance is a raw percent; the amulet chance goes through Roll, scaled
                // by Boost and capped at 100.
                bool proc = boosted ? Random.value * 100f < ArcherTalents.ElementalChance : Roll(Instance._chance, 25f, Instance.Boost);
                // Shots with more than one projectile never proc, and a roll that lands during the
                // cooldown is discarded without restarting the cooldown.
                if (__instance.m_projectiles != 1 || Time.time < _ready || !proc)
                {
                    return;
                }
                // The cooldown starts at the proc, not at the hit.
                _ready = Time.time + Instance.Cooldown;
                // Raising the count from 1 to 2 makes the game fire the extra arrow in the same
                // burst.
                __instance.m_projectiles = 2;
                _setup = 0;
                _extra = 1;
                _element = Random.Range(0, 3);
            }

            /// <summary>
            /// A finalizer runs even when the original throws, so _setup never stays armed past the
            /// burst.
            /// </summary>
            private static void Finalizer()
            {
                _setup = -1;
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class SetupPatch
        {
            private static void Prefix(Character owner, HitData hitData)
            {
                // Acts only while armed by a proc, and only for projectiles owned by the local
                // player.
                if (_setup < 0 || owner != Player.m_localPlayer || hitData == null)
                {
                    return;
                }
                // The post-increment compares the old count. The first Setup sees 0 and is
                // skipped, the second sees 1 and is rewritten, and later calls see 2 or more and
                // are skipped.
                if (_setup++ != _extra)
                {
                    return;
                }
                // The talent path is unboosted; the amulet path scales by Boost.
                float boost = Instance != null && !Instance.TalentActive(owner) ? Instance.Boost : 1f;
                // Example: 60 combat damage × 0.5 share × Boost 1 gives 30 points of one element.
                float amount = Abilities.CombatDamage(hitData.m_damage) * (Instance?._share?.Value ?? 0.5f) * boost;
                HitData.DamageTypes types = new HitData.DamageTypes();
                switch (_element)
                {
                    case 0:
                        types.m_frost = amount;
                        break;
                    case 1:
                        types.m_fire = amount;
                        break;
                    default:
                        types.m_poison = amount;
                        break;
                }
                // Replacing the whole DamageTypes drops the arrow's other damage, leaving only the
                // element.
                hitData.m_damage = types;
            }
        }
    }

}

/*
 * Runs the priest's passive as a half-second loop on the local player's client. TickPatch
 * throttles Player.Update to call Tick every 0.5 s. Tick derives this player's own aura amounts
 * from the equipped amulet's level and the config, and writes them to two float keys on its ZDO.
 * It then reads those keys from every player within Radius and passes the largest armor and
 * largest regen to Wear. Wear keeps one SE_Stats on the local player: it removes the effect when
 * both amounts are zero, and otherwise adds it once and overwrites the live copy's numbers on each
 * tick.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Aura of Nobility, the priest's passive. Players within the radius of the priest
    // (the priest too) wear +armor and the health/stamina regen bonus until they leave
    // the circle. Each priest writes its aura's amounts to its own synced ZDO, and every
    // client wears the strongest aura around as its own SE_Stats effect.
    internal sealed class AuraOfNobility : PassiveAbility
    {
        /// <summary>
        /// Set by the constructor; until an instance exists the tick patch does nothing, and the
        /// last instance constructed is the one used.
        /// </summary>
        internal static AuraOfNobility Instance;
        private const string EffectName = "SE_QUAVETO_AuraOfNobility";

        /// <summary>
        /// These ZDO keys are shared by every client, so writers and readers must hash the same
        /// strings.
        /// </summary>
        private static readonly int ArmorHash = "quaveto_auraArmor".GetStableHashCode();
        private static readonly int RegenHash = "quaveto_auraRegen".GetStableHashCode();
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewRef = Shared.FieldRef<Character, ZNetView>("m_nview");
        /// <summary>
        /// Hashes the same text as EffectName, so it finds and removes the effect that Wear adds;
        /// the two strings must stay equal.
        /// </summary>
        private static readonly int EffectHash = "SE_QUAVETO_AuraOfNobility".GetStableHashCode();
        private static SE_Stats _effect;

        [HarmonyPatch(typeof(Player), "Update")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance)
            {
                // Runs only for the local player and at most once per half second.
                if (Instance == null || __instance != Player.m_localPlayer || Time.time < _nextCheck)
                {
                    return;
                }
                _nextCheck = Time.time + 0.5f;
                Instance.Tick(__instance);
            }
        }
        /// <summary>
        /// Static, so the throttle is shared by every Player.Update call rather than kept per
        /// player.
        /// </summary>
        private static float _nextCheck;

        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _armor;
        private ConfigEntry<float> _armorPerLevel;
        private ConfigEntry<float> _regen;
        private ConfigEntry<float> _regenPerLevel;
        private ConfigEntry<float> _adrenaline;

        internal AuraOfNobility() : base("AuraOfNobility", "passive_aura_of_nobility") { Instance = this; }

        protected override string English => "Aura of Nobility";
        protected override string Russian => "Аура Благородства";
        protected override string SummaryEn => "Players within 20 m: +10 armor, +10% health and stamina regen; +10 and +2% a level.";
        protected override string SummaryRu => "Игроки в 20 м: +10 брони, +10% к регену здоровья и выносливости; +10 и +2% за уровень.";
        /// <summary>
        /// The passive draws no adrenaline of its own.
        /// </summary>
        protected override float DefaultAdrenalineChance => 0f;   // the per-heal share below is the passive's

        // The extra adrenaline per point healed by the priest's abilities: 1 adrenaline
        // for 20 health at the default, on top of the usual adrenaline of hits and
        // blocks, and it works without the passive too.
        internal float AdrenalinePerHealed => Mathf.Max(0f, _adrenaline?.Value ?? 0.05f);

        /// <summary>
        /// Clamped again here, so a value edited outside 1–100 stays bounded; 20 m is used before
        /// the config is bound.
        /// </summary>
        private float Radius => Mathf.Clamp(_radius?.Value ?? 20f, 1f, 100f);

        protected override void BindExtra(ConfigFile config, string section, ref int order)
        {
            _radius = ConfigCategories.BindConfig(config, section, "AuraRadius", 20f,
                "EN: Players within this many meters of the priest (the priest too) are in the aura. RU: Игроки не дальше стольких метров от жреца (и сам жрец) — в ауре.", true, order++, new AcceptableValueRange<float>(1f, 100f));
            _armor = ConfigCategories.BindConfig(config, section, "AuraArmor", 10f,
                "EN: Armor the aura gives with a level 1 amulet. RU: Сколько брони даёт аура с амулетом 1-го уровня.", true, order++, new AcceptableValueRange<float>(0f, 500f));
            _armorPerLevel = ConfigCategories.BindConfig(config, section, "AuraArmorPerLevel", 10f,
                "EN: Armor added for every amulet level above the first (level 7 = AuraArmor + 6 x this). RU: Сколько брони прибавляется за каждый уровень амулета выше первого (7-й уровень = AuraArmor + 6 x это).", true, order++, new AcceptableValueRange<float>(0f, 200f));
            _regen = ConfigCategories.BindConfig(config, section, "AuraRegen", 10f,
                "EN: Percent faster health and stamina regeneration in the aura with a level 1 amulet. RU: На сколько процентов быстрее восстанавливаются здоровье и выносливость в ауре с амулетом 1-го уровня.", true, order++, new AcceptableValueRange<float>(0f, 500f));
            _regenPerLevel = ConfigCategories.BindConfig(config, section, "AuraRegenPerLevel", 2f,
                "EN: Percent of regeneration added for every amulet level above the first (level 7 = AuraRegen + 6 x this). RU: Сколько процентов восстановления прибавляется за каждый уровень амулета выше первого (7-й уровень = AuraRegen + 6 x это).", true, order++, new AcceptableValueRange<float>(0f, 100f));
            _adrenaline = ConfigCategories.BindConfig(config, section, "AdrenalinePerHealed", 0.05f,
                "EN: Adrenaline the amulet gets for every point of health the priest's abilities restore (0.05 = 1 for 20 health), besides the usual adrenaline of hits and blocks. Works without the passive too. RU: Сколько адреналина получает амулет за каждую единицу здоровья, восстановленную способностями жреца (0,05 = 1 за 20 здоровья), сверх обычного адреналина от ударов и блоков. Работает и без пассивки.", true, order++, new AcceptableValueRange<float>(0f, 10f));
            Shared.ForceOnce(_adrenaline, 0.05f, "2.0.51c");
        }

        // Writes this player's own aura to its ZDO, then wears the strongest aura around.
        private void Tick(Player me)
        {
            // Falls back to GetComponent when the private field reference could not be made.
            ZNetView nv = ViewRef != null ? ViewRef(me) : me.GetComponent<ZNetView>();
            ZDO mine = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (mine == null)
            {
                return;
            }
            float armor = 0f;
            float regen = 0f;
            // When the passive is inactive or no amulet is equipped, zeros are written, so other
            // clients stop counting this priest's aura.
            if (ActiveFor(me) && Abilities.Equipped(me, out ItemDrop.ItemData amulet) != null)
            {
                // For example, a quality 7 amulet gives level 6, so armor is 10 + 10×6 = 70 and
                // regen is 10 + 2×6 = 22, both times Boost; a quality 1 amulet gives 10 and 10.
                int level = Mathf.Max(0, amulet.m_quality - 1);
                armor = Mathf.Max(0f, (_armor?.Value ?? 10f) + (_armorPerLevel?.Value ?? 10f) * level) * Boost;
                regen = Mathf.Max(0f, (_regen?.Value ?? 10f) + (_regenPerLevel?.Value ?? 2f) * level) * Boost;
            }
            // The ZDO is written only when an amount actually changes, not on every half-second
            // tick.
            if (!Mathf.Approximately(mine.GetFloat(ArmorHash, 0f), armor))
            {
                mine.Set(ArmorHash, armor);
            }
            if (!Mathf.Approximately(mine.GetFloat(RegenHash, 0f), regen))
            {
                mine.Set(RegenHash, regen);
            }
            // The amounts ride on each player's ZDO, so every client reads the casters'
            // numbers (the local player's own is the one being written now).
            float wornArmor = 0f;
            float wornRegen = 0f;
            float range = Radius;
            Vector3 here = me.transform.position;
            // The player list includes the local player, so a priest wears their own aura.
            // Distance uses this client's Radius, and armor and regen are maximised separately: a
            // 70-armor/12% priest and a 20-armor/22% priest nearby give 70 and 22.
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other.IsDead() || Vector3.Distance(other.transform.position, here) > range)
                {
                    continue;
                }
                ZNetView view = ViewRef != null ? ViewRef(other) : other.GetComponent<ZNetView>();
                ZDO source = view != null && view.IsValid() ? view.GetZDO() : null;
                if (source != null)
                {
                    wornArmor = Mathf.Max(wornArmor, source.GetFloat(ArmorHash, 0f));
                    wornRegen = Mathf.Max(wornRegen, source.GetFloat(RegenHash, 0f));
                }
            }
            Wear(me, wornArmor, wornRegen);
        }

        private void Wear(Player me, float armor, float regen)
        {
            SEMan man = me.GetSEMan();
            if (man == null)
            {
                return;
            }
            // When neither amount is positive, the effect is removed rather than left at zero.
            if (armor <= 0f && regen <= 0f)
            {
                if (man.HaveStatusEffect(EffectHash))
                {
                    man.RemoveStatusEffect(EffectHash, true);
                }
                return;
            }
            if (_effect == null)
            {
                // Created once and reused; the live effect's numbers are set below.
                _effect = ScriptableObject.CreateInstance<SE_Stats>();
                _effect.name = EffectName;
                _effect.m_ttl = 0f;
            }
            // Name and icon are copied onto the template on every call, before it may be added.
            _effect.m_name = Name;
            _effect.m_icon = Icon;
            SE_Stats live = (man.GetStatusEffect(EffectHash) as SE_Stats)
                ?? man.AddStatusEffect(_effect, false) as SE_Stats;
            if (live != null)
            {
                // Regen is stored as a percentage, so 22 becomes a multiplier of 1.22 on both
                // health and stamina regen; armor is rounded to a whole number.
                live.m_addArmor = Mathf.Round(armor);
                live.m_healthRegenMultiplier = 1f + regen / 100f;
                live.m_staminaRegenMultiplier = 1f + regen / 100f;
            }
        }
    }
}

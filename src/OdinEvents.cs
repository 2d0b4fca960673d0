/*
 * Gives the local player a timed status effect that changes skill gain and the experience factor:
 * a Blessing raises both and a Curse lowers both. It comes from a storm bolt strike through
 * OnStormStrike, or as a Curse after a death. Register creates the two SE_Stats assets once and
 * caches their name hashes, and every check treats a zero hash as "not registered yet". Give is
 * the only path that adds them: it raises _adding so NoRestartPatch lets that add through and
 * refuses every other. The save patch writes the active kind and remaining time to custom data,
 * and the death patch marks a death and drops that save. The spawn patch consumes both and either
 * gives a full Curse or restores the saved remainder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    // Odin's events:
    //   * Odin's Blessing — skills and experience come faster
    //   * Odin's Curse    — skills and experience come slower
    // The remaining time is kept in the player's custom data across saves, and the effect is
    // added again once the player is back in play. A player who died gets the Curse on respawn.
    // Only the local player is affected.
    internal static class OdinEvents
    {
        private const string Section = "OdinEvents";
        /// <summary>
        /// A saved value looks like "1;754.3", meaning Blessing with 754.3 seconds left, written
        /// with the invariant culture so the decimal separator is always a dot.
        /// </summary>
        private const string SaveKey = "quaveto_odin";      // "<kind>;<remaining seconds>"
        /// <summary>
        /// Only the presence of this key is checked at spawn; its stored value is never read.
        /// </summary>
        private const string DeathKey = "quaveto_odin_death"; // a death is remembered until the respawn

        /// <summary>
        /// These numbers are also the kind written into the save string, so existing saves depend
        /// on them.
        /// </summary>
        private const int None = 0, Blessing = 1, Curse = 2;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _strikeBless;
        private static ConfigEntry<bool> _curseOnDeath;
        private static ConfigEntry<float> _blessMinutes, _blessSkill, _blessXp;
        private static ConfigEntry<float> _curseMinutes, _curseSkill, _curseXp;

        private static SE_Stats _blessSe;
        private static SE_Stats _curseSe;
        private static bool _adding;        // our own AddStatusEffect is real; every other is blocked
        /// <summary>
        /// The hashes stay 0 until Register runs, and XpFactor, OnStormStrike, the save patch and
        /// NoRestartPatch all return early on that.
        /// </summary>
        private static int _blessHash, _curseHash;
        /// <summary>
        /// A second death signal beside DeathKey; the spawn patch accepts either, and Game.Start
        /// clears it.
        /// </summary>
        private static bool _diedThisSession; // set locally at death, read by the respawn

        internal static void Bind(ConfigFile config)
        {
            int order = 0;
            _enabled = ConfigCategories.BindConfig(config, Section, "Enabled", true,
                "EN: When true, Odin's Blessing and Odin's Curse come to a player struck by a storm bolt, and the Curse to a player who died. The server value wins. RU: Если true, Благословение или Проклятие Одина получает игрок, в которого ударила молния шторма, а Проклятие — погибший игрок. Решает сервер.",
                synced: true, order: order++);
            _strikeBless = Float(config, "StrikeBlessingChance", 50f, 0f, 100f, ref order,
                "A storm bolt that strikes the player: chance in percent of the Blessing; otherwise the Curse.",
                "Молния шторма, ударившая в игрока: шанс Благословения в процентах; иначе Проклятие.");
            _curseOnDeath = ConfigCategories.BindConfig(config, Section, "CurseOnDeath", true,
                "EN: When true, a player who dies gets Odin's Curse when they come back. RU: Если true, погибший игрок получает Проклятие Одина, когда возвращается.",
                synced: true, order: order++);
            _blessMinutes = Float(config, "BlessingMinutes", 30f, 1f, 1440f, ref order,
                "Odin's Blessing: how many real minutes it lasts.",
                "Благословение Одина: сколько реальных минут длится.");
            _blessSkill = Float(config, "BlessingSkillPercent", 50f, 0f, 500f, ref order,
                "Odin's Blessing: skills rise this many percent faster.",
                "Благословение Одина: навыки растут на столько процентов быстрее.");
            _blessXp = Float(config, "BlessingXpPercent", 25f, 0f, 500f, ref order,
                "Odin's Blessing: this many percent more experience for the Vegvisir of Skills.",
                "Благословение Одина: на столько процентов больше опыта для Вегвизира умений.");
            _curseMinutes = Float(config, "CurseMinutes", 30f, 1f, 1440f, ref order,
                "Odin's Curse: how many real minutes it lasts.",
                "Проклятие Одина: сколько реальных минут длится.");
            _curseSkill = Float(config, "CurseSkillPercent", 50f, 0f, 100f, ref order,
                "Odin's Curse: skills rise this many percent slower.",
                "Проклятие Одина: навыки растут на столько процентов медленнее.");
            _curseXp = Float(config, "CurseXpPercent", 50f, 0f, 100f, ref order,
                "Odin's Curse: this many percent less experience for the Vegvisir of Skills.",
                "Проклятие Одина: на столько процентов меньше опыта для Вегвизира умений.");
            Shared.Retune(_blessMinutes, 60f);
            Shared.Retune(_curseMinutes, 60f);
            // Skill percents are copied into the shared assets, so they need re-tuning on change;
            // the XP percents need no hook because XpFactor reads them on each call.
            _blessSkill.SettingChanged += (_, __) => Tune();
            _curseSkill.SettingChanged += (_, __) => Tune();
            Shared.AddTexts(Texts());
        }

        private static ConfigEntry<float> Float(ConfigFile config, string key, float value, float min, float max,
            ref int order, string en, string ru) =>
            ConfigCategories.BindConfig(config, Section, key, value,
                "EN: " + en + " RU: " + ru,
                synced: true, order: order++, range: new AcceptableValueRange<float>(min, max));

        private static string L(string en, string ru) => Shared.IsRussian() ? ru : en;
        /// <summary>
        /// An unbound entry counts as enabled.
        /// </summary>
        private static bool Enabled => _enabled == null || _enabled.Value;

        internal static void Register()
        {
            // Register runs from both Game.Start and every local spawn, and this guard keeps a
            // single pair of assets and hashes.
            if (_blessSe != null) return;
            _blessSe = Make("SE_QUAVETO_OdinBlessing", "$se_quaveto_odin_bless", Abilities.LoadIcon("odin_bless"));
            _curseSe = Make("SE_QUAVETO_OdinCurse", "$se_quaveto_odin_curse", Abilities.LoadIcon("odin_curse"));
            _blessHash = _blessSe.NameHash();
            _curseHash = _curseSe.NameHash();
            Tune();
        }

        private static SE_Stats Make(string name, string token, Sprite icon)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;                     // must be unique for NameHash
            se.m_name = token;
            se.m_tooltip = token + "_tt";
            se.m_icon = icon;
            se.m_raiseSkill = (Skills.SkillType)999; // an id no skill uses
            return se;
        }

        private static void Tune()
        {
            // The Blessing gives 50% → +0.5, with no upper cap beyond the config range. The Curse
            // is clamped to 0–100 and negated, so 50% → −0.5 and 100% → −1. The fallbacks apply
            // when config is unbound.
            if (_blessSe != null) _blessSe.m_raiseSkillModifier = Mathf.Max(0f, _blessSkill?.Value ?? 50f) / 100f;
            if (_curseSe != null) _curseSe.m_raiseSkillModifier = -Mathf.Clamp(_curseSkill?.Value ?? 50f, 0f, 100f) / 100f;
        }

        // The experience multiplier of the player's active event.
        internal static float XpFactor(Player player)
        {
            SEMan man = player != null ? player.GetSEMan() : null;
            // A missing player, missing SEMan or unregistered effects give the neutral factor 1.
            if (man == null || _blessHash == 0) return 1f;
            // The Blessing is checked first and wins if both are somehow present. Defaults give 1
            // + 25/100 = 1.25 for the Blessing and 1 − 50/100 = 0.5 for the Curse; a Curse of 100%
            // gives 0.
            if (man.HaveStatusEffect(_blessHash))
                return 1f + Mathf.Max(0f, _blessXp?.Value ?? 25f) / 100f;
            if (man.HaveStatusEffect(_curseHash))
                return 1f - Mathf.Clamp(_curseXp?.Value ?? 50f, 0f, 100f) / 100f;
            return 1f;
        }

        internal static IEnumerable<(string, string, string)> Texts()
        {
            yield return ("se_quaveto_odin_bless", "Odin's Blessing", "Благословение Одина");
            yield return ("se_quaveto_odin_bless_tt", "The Allfather looks on you kindly: skills and experience come easier.",
                "Всеотец благосклонен: навыки и опыт даются легче.");
            yield return ("se_quaveto_odin_curse", "Odin's Curse", "Проклятие Одина");
            yield return ("se_quaveto_odin_curse_tt", "The Allfather has turned away: skills and experience come harder.",
                "Всеотец отвернулся: навыки и опыт даются тяжелее.");
        }

        // A storm bolt struck the player. Only the local player counts; a player who already
        // has either event keeps it untouched.
        internal static void OnStormStrike(Player player)
        {
            if (!Enabled) return;
            // Remote and dead players are skipped, so each client rolls only for its own player.
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return;
            SEMan man = player.GetSEMan();
            // An active event blocks a new roll entirely, so a strike neither refreshes nor flips
            // it.
            if (man != null && _blessHash != 0 && (man.HaveStatusEffect(_blessHash) || man.HaveStatusEffect(_curseHash))) return;
            // Random.value in 0..1 is scaled to 0..100: with a chance of 50, a draw of 0.37 → 37 <
            // 50 → Blessing, while 0.62 → Curse.
            bool blessing = UnityEngine.Random.value * 100f < Mathf.Clamp(_strikeBless?.Value ?? 50f, 0f, 100f);
            Give(player, blessing ? Blessing : Curse, 0f, tell: true);
        }

        // left = seconds to finish when restored (or 0 for a full new event); the HUD line says
        // the full duration of a new event and the remainder of a restored one.
        private static void Give(Player player, int kind, float left, bool tell)
        {
            SEMan man = player != null ? player.GetSEMan() : null;
            // Any nonzero kind other than Blessing selects the Curse below.
            if (man == null || _blessSe == null || _curseSe == null || kind == None) return;
            SE_Stats wanted = kind == Blessing ? _blessSe : _curseSe;
            SE_Stats other = kind == Blessing ? _curseSe : _blessSe;
            // An already active wanted effect is left as is, keeping its current remaining time.
            if (man.HaveStatusEffect(wanted.NameHash())) return;
            // The opposite effect is removed first so the two never run together.
            if (man.HaveStatusEffect(other.NameHash())) man.RemoveStatusEffect(other.NameHash(), true);
            float full = (kind == Blessing ? Mathf.Max(1f, _blessMinutes?.Value ?? 30f)
                                           : Mathf.Max(1f, _curseMinutes?.Value ?? 30f)) * 60f;
            // m_ttl is set on the shared asset just before the add. A saved remainder is capped by
            // the configured length: 2400 s left with a 30-minute setting → 1800 s. A left of 1 s
            // or less means a full new event.
            wanted.m_ttl = left > 1 ? Mathf.Min(left, full) : full;
            // The flag opens NoRestartPatch for this one call, and finally resets it even if the
            // add throws.
            _adding = true;
            try { man.AddStatusEffect(wanted, true); }
            finally { _adding = false; }
            if (tell)
            {
                // Minutes are rounded: a restored 754 s shows 754/60 ≈ 12.6 → 13 min.
                string text = kind == Blessing
                    ? string.Format(L("Odin's Blessing: skills +{0}%, experience +{1}% for {2} min", "Благословение Одина: навыки +{0}%, опыт +{1}% на {2} мин"),
                        Mathf.RoundToInt(_blessSkill?.Value ?? 50f), Mathf.RoundToInt(_blessXp?.Value ?? 25f), Mathf.RoundToInt(wanted.m_ttl / 60f))
                    : string.Format(L("Odin's Curse: skills −{0}%, experience −{1}% for {2} min", "Проклятие Одина: навыки −{0}%, опыт −{1}% на {2} мин"),
                        Mathf.RoundToInt(_curseSkill?.Value ?? 50f), Mathf.RoundToInt(_curseXp?.Value ?? 50f), Mathf.RoundToInt(wanted.m_ttl / 60f));
                player.Message(MessageHud.MessageType.Center, text);
            }
        }

        // The status effects are created when a game starts.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            /// <summary>
            /// Assets are ensured and the per-game death flag is reset on every game start.
            /// </summary>
            private static void Postfix() { Register(); _diedThisSession = false; }
        }

        // A death is remembered so the respawn can give the Curse; a saved event is dropped.
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class DeathPatch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                // With the feature or CurseOnDeath off, nothing is marked and a saved event is
                // kept.
                if (!Enabled || (_curseOnDeath != null && !_curseOnDeath.Value)) return;
                _diedThisSession = true;
                // The persisted marker still reaches the spawn patch after a save and reload.
                // Removing SaveKey stops the pre-death event from being restored.
                __instance.m_customData[DeathKey] = "1";
                __instance.m_customData.Remove(SaveKey);
            }
        }

        // Back in play: a post-death Curse gets its full duration; otherwise a saved event
        // returns with its remaining time.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class SpawnPatch
        {
            private static void Postfix(Player __instance)
            {
                try
                {
                    if (__instance == null || __instance != Player.m_localPlayer || __instance.m_customData == null) return;
                    // Register is idempotent, so calling it here makes sure assets and hashes
                    // exist before Give.
                    Register();
                    bool diedNow = _diedThisSession || __instance.m_customData.ContainsKey(DeathKey);
                    // Both markers and the saved event are consumed before the Enabled check, so a
                    // disabled feature clears them instead of leaving them pending.
                    __instance.m_customData.Remove(DeathKey);
                    _diedThisSession = false;
                    string raw = __instance.m_customData.TryGetValue(SaveKey, out string s) ? s : null;
                    __instance.m_customData.Remove(SaveKey);
                    if (!Enabled) return;
                    // A death takes precedence, and any saved event read above is discarded.
                    if (diedNow && (_curseOnDeath == null || _curseOnDeath.Value))
                    {
                        Give(__instance, Curse, 0f, tell: true);
                        return;
                    }
                    // "2;600.5" parses to kind 2 and left 600.5, restoring a Curse silently.
                    // Malformed text, a wrong part count or left ≤ 1 restores nothing.
                    string[] part = raw?.Split(';');
                    if (part != null && part.Length == 2 &&
                        int.TryParse(part[0], out int kind) &&
                        float.TryParse(part[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float left) && left > 1f)
                        Give(__instance, kind, left, tell: false);
                }
                catch (Exception ex) { Shared.Log.LogWarning($"QUAVETO: Odin's event could not be brought back: {ex.Message}"); }
            }
        }

        // The active event and its remaining time are written on every save; a dead player or
        // one without an event carries none.
        [HarmonyPatch(typeof(Player), "Save")]
        private static class SavePatch
        {
            private static void Prefix(Player __instance)
            {
                // Without registered hashes the save entry is left untouched.
                if (__instance == null || __instance != Player.m_localPlayer || __instance.m_customData == null || _blessHash == 0) return;
                SEMan man = __instance.GetSEMan();
                // The Blessing is looked up first; the Curse only when no Blessing is active.
                StatusEffect se = man?.GetStatusEffect(_blessHash) ?? man?.GetStatusEffect(_curseHash);
                // No active event, or a dead player, removes any stale entry so nothing is
                // restored later.
                if (se == null || __instance.IsDead()) { __instance.m_customData.Remove(SaveKey); return; }
                int kind = se.NameHash() == _blessHash ? Blessing : Curse;
                // The "0.#" format keeps one decimal: 754.33 s left is written as "754.3".
                __instance.m_customData[SaveKey] = kind.ToString(CultureInfo.InvariantCulture) + ";" + se.GetRemaningTime().ToString("0.#", CultureInfo.InvariantCulture);
            }
        }

        // Only this class adds the Odin effects; any other add of them is refused.
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
        private static class NoRestartPatch
        {
            private static bool Prefix(StatusEffect statusEffect, ref StatusEffect __result)
            {
                // Adds made by Give, null effects, and calls before registration go through to the
                // original method.
                if (_adding || statusEffect == null || _blessHash == 0) return true;
                int h = statusEffect.NameHash();
                if (h != _blessHash && h != _curseHash) return true;
                // Any other add of either Odin effect skips the original method and reports a null
                // result, so it cannot start or restart one.
                __result = null;
                return false;
            }
        }
    }
}

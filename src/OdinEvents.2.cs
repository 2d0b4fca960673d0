/*
 * Gives the local player one of two custom status effects. A storm bolt strike rolls Blessing or
 * Curse by the configured chance. A death marks the player so the Curse arrives on the next spawn.
 * Each save writes the active effect's kind and remaining seconds into per-player custom data, so
 * a later spawn can restore it. Register builds the two SE_Stats and caches their name hashes;
 * until then the hashes are 0, and XpFactor, SavePatch and NoRestartPatch stand aside. The effects
 * can only be added while _adding is set, which only Give does, and Tune pushes the skill
 * percentages into the live effect objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Storm bolt aftermath: the lightning that hits the player is either Odin's Blessing or
    // Odin's Curse. A player who dies gets the Curse once they respawn, and the event also
    // waits for one when the game is closed. The experience bonus and the penalty read the
    // effect the player carries.
    internal static class OdinEvents
    {
        private const string Section = "OdinEvents";

        // Saves are per player, so the event remembers what it was and how long to run.
        private const string SaveKey = "quaveto_odin";
        /// <summary>
        /// Only the presence of DeathKey matters (SpawnPatch tests ContainsKey); it marks a death
        /// whose Curse is still owed at the next spawn.
        /// </summary>
        private const string DeathKey = "quaveto_odin_death";
        /// <summary>
        /// Kind codes stored before the ';' in the save string and passed to Give. None makes Give
        /// return at once, and any other code that is not Blessing yields the Curse.
        /// </summary>
        private const int None = 0;
        private const int Blessing = 1;
        private const int Curse = 2;

        /// <summary>
        /// Every reader of these entries falls back to the default through ?? when an entry is
        /// still null, so the event also works before Bind has run.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _strikeBless;
        private static ConfigEntry<bool> _curseOnDeath;
        private static ConfigEntry<float> _blessMinutes;
        private static ConfigEntry<float> _blessSkill;
        private static ConfigEntry<float> _blessXp;
        private static ConfigEntry<float> _curseMinutes;
        private static ConfigEntry<float> _curseSkill;
        private static ConfigEntry<float> _curseXp;

        /// <summary>
        /// Effect templates shared by every grant; Give overwrites their m_ttl right before each
        /// add, so the duration belongs to the call, not the template.
        /// </summary>
        private static SE_Stats _blessSe;
        private static SE_Stats _curseSe;
        /// <summary>
        /// True only for the span of Give's AddStatusEffect call; NoRestartPatch lets an add of the
        /// two effects through only then.
        /// </summary>
        private static bool _adding;
        /// <summary>
        /// Name hashes from Register; 0 means the effects are not built yet and is used as that
        /// test in several places.
        /// </summary>
        private static int _blessHash;
        private static int _curseHash;
        /// <summary>
        /// Set by DeathPatch, read and cleared by SpawnPatch, and cleared again on every Game.Start
        /// so a death cannot leak into the next session.
        /// </summary>
        private static bool _diedThisSession;

        internal static void Bind(ConfigFile config)
        {
            // Each bind takes the next order value, so the entries keep the sequence written here.
            int order = 0;
            _enabled = ConfigCategories.BindConfig<bool>(config, Section, "Enabled", true,
                "EN: When true, Odin's Blessing and Odin's Curse come to a player struck by a storm bolt, " +
                "and the Curse to a player who died. The server value wins. " +
                "RU: Если true, Благословение или Проклятие Одина получает игрок, в которого ударила молния " +
                "шторма, а Проклятие — погибший игрок. Решает сервер.", true, order++);
            // At the default of 50 a strike is a coin flip between Blessing and Curse.
            _strikeBless = Float(config, "StrikeBlessingChance", 50f, 0f, 100f, ref order,
                "A storm bolt that strikes the player: chance in percent of the Blessing; otherwise the Curse.",
                "Молния шторма, ударившая в игрока: шанс Благословения в процентах; иначе Проклятие.");
            _curseOnDeath = ConfigCategories.BindConfig<bool>(config, Section, "CurseOnDeath", true,
                "EN: When true, a player who dies gets Odin's Curse when they come back. " +
                "RU: Если true, погибший игрок получает Проклятие Одина, когда возвращается.", true, order++);
            _blessMinutes = Float(config, "BlessingMinutes", 30f, 1f, 1440f, ref order,
                "Odin's Blessing: how many real minutes it lasts.", "Благословение Одина: сколько реальных минут длится.");
            _blessSkill = Float(config, "BlessingSkillPercent", 50f, 0f, 500f, ref order,
                "Odin's Blessing: skills rise this many percent faster.",
                "Благословение Одина: навыки растут на столько процентов быстрее.");
            _blessXp = Float(config, "BlessingXpPercent", 25f, 0f, 500f, ref order,
                "Odin's Blessing: this many percent more experience for the Vegvisir of Skills.",
                "Благословение Одина: на столько процентов больше опыта для Вегвизира умений.");
            _curseMinutes = Float(config, "CurseMinutes", 30f, 1f, 1440f, ref order,
                "Odin's Curse: how many real minutes it lasts.", "Проклятие Одина: сколько реальных минут длится.");
            _curseSkill = Float(config, "CurseSkillPercent", 50f, 0f, 100f, ref order,
                "Odin's Curse: skills rise this many percent slower.",
                "Проклятие Одина: навыки растут на столько процентов медленнее.");
            _curseXp = Float(config, "CurseXpPercent", 50f, 0f, 100f, ref order,
                "Odin's Curse: this many percent less experience for the Vegvisir of Skills.",
                "Проклятие Одина: на столько процентов меньше опыта для Вегвизира умений.");

            Shared.Retune(_blessMinutes, 60f);
            Shared.Retune(_curseMinutes, 60f);
            // Only the skill percentages live inside the effect objects, so only they need a
            // re-tune on change; minutes and XP percents are read when Give or XpFactor runs.
            _blessSkill.SettingChanged += (_, __) => Tune();
            _curseSkill.SettingChanged += (_, __) => Tune();
            Shared.AddTexts(Texts());
        }

        /// <summary>
        /// Binds one float in this section with the English and Russian texts joined and the given
        /// range, then advances order.
        /// </summary>
        private static ConfigEntry<float> Float(ConfigFile config, string key, float value, float min, float max,
            ref int order, string en, string ru)
        {
            return ConfigCategories.BindConfig<float>(config, Section, key, value, "EN: " + en + " RU: " + ru,
                true, order++, new AcceptableValueRange<float>(min, max));
        }

        private static string L(string en, string ru)
        {
            return Shared.IsRussian() ? ru : en;
        }

        /// <summary>
        /// A null entry, before Bind, counts as enabled.
        /// </summary>
        private static bool Enabled => _enabled == null || _enabled.Value;

        // ------------------------------------------------------------------
        // The two effects.
        // ------------------------------------------------------------------

        internal static void Register()
        {
            // Register runs on every Game.Start and every local spawn; once the templates exist,
            // later calls return here.
            if (_blessSe != null)
            {
                return;
            }
            _blessSe = Make("SE_QUAVETO_OdinBlessing", "$se_quaveto_odin_bless", Abilities.LoadIcon("odin_bless"));
            _curseSe = Make("SE_QUAVETO_OdinCurse", "$se_quaveto_odin_curse", Abilities.LoadIcon("odin_curse"));
            // The hash comes from the effect's name, so any status effect with the same name is
            // treated as the same effect in the checks below.
            _blessHash = _blessSe.NameHash();
            _curseHash = _curseSe.NameHash();
            // Applies the current skill settings now that the templates exist; earlier Tune calls
            // found them null and did nothing.
            Tune();
        }

        /// <summary>
        /// The tooltip token is the name token plus "_tt", matching the keys in Texts, and
        /// m_raiseSkill All makes the skill modifier act on every skill.
        /// </summary>
        private static SE_Stats Make(string name, string token, Sprite icon)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = token;
            se.m_tooltip = token + "_tt";
            se.m_icon = icon;
            se.m_raiseSkill = Skills.SkillType.All;
            return se;
        }

        private static void Tune()
        {
            if (_blessSe != null)
            {
                // Blessing 50 gives a modifier of 0.5. Curse 50 gives -0.5, and its clamp to 0–100
                // keeps the curse modifier between 0 and -1.
                _blessSe.m_raiseSkillModifier = Mathf.Max(0f, _blessSkill?.Value ?? 50f) / 100f;
            }
            if (_curseSe != null)
            {
                _curseSe.m_raiseSkillModifier = -Mathf.Clamp(_curseSkill?.Value ?? 50f, 0f, 100f) / 100f;
            }
        }

        /// <summary>
        /// Multiplier for experience: 1 when there is no player, no status manager, no registration
        /// or no effect. Blessing 25 gives 1.25 and Curse 50 gives 0.5. The Blessing is checked
        /// first.
        /// </summary>
        internal static float XpFactor(Player player)
        {
            SEMan man = player != null ? player.GetSEMan() : null;
            if (man == null || _blessHash == 0)
            {
                return 1f;
            }
            if (man.HaveStatusEffect(_blessHash))
            {
                return 1f + Mathf.Max(0f, _blessXp?.Value ?? 25f) / 100f;
            }
            if (man.HaveStatusEffect(_curseHash))
            {
                return 1f - Mathf.Clamp(_curseXp?.Value ?? 50f, 0f, 100f) / 100f;
            }
            return 1f;
        }

        /// <summary>
        /// Tuples of key, English and Russian handed to Shared.AddTexts in Bind; the keys equal the
        /// tokens in Make without the '$'.
        /// </summary>
        internal static IEnumerable<(string, string, string)> Texts()
        {
            yield return ("se_quaveto_odin_bless", "Odin's Blessing", "Благословение Одина");
            yield return ("se_quaveto_odin_bless_tt", "The Allfather looks on you kindly: skills and experience come easier.",
                "Всеотец благосклонен: навыки и опыт даются легче.");
            yield return ("se_quaveto_odin_curse", "Odin's Curse", "Проклятие Одина");
            yield return ("se_quaveto_odin_curse_tt", "The Allfather has turned away: skills and experience come harder.",
                "Всеотец отвернулся: навыки и опыт даются тяжелее.");
        }

        // ------------------------------------------------------------------
        // Trigger: a storm bolt striking the player decides the event.
        // ------------------------------------------------------------------

        internal static void OnStormStrike(Player player)
        {
            // Strikes on a remote player or a dead player are ignored.
            if (!Enabled || player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }
            SEMan man = player.GetSEMan();
            // While either effect is active a strike neither rolls again nor flips or refreshes
            // it. With no status manager or no registration the check is skipped and Give returns
            // on its own.
            if (man != null && _blessHash != 0 && (man.HaveStatusEffect(_blessHash) || man.HaveStatusEffect(_curseHash)))
            {
                return;
            }
            // Random.value lies in 0–1, so at chance 30 a roll below 30 on the 0–100 scale
            // blesses; chance 0 never does.
            bool bless = UnityEngine.Random.value * 100f < Mathf.Clamp(_strikeBless?.Value ?? 50f, 0f, 100f);
            Give(player, bless ? Blessing : Curse, 0f, true);
        }

        // left > 1 carries the remaining time over a save, otherwise the full duration is taken.
        private static void Give(Player player, int kind, float left, bool tell)
        {
            // Give does nothing before Register has built both templates, without a status
            // manager, or for kind None.
            SEMan man = player != null ? player.GetSEMan() : null;
            if (man == null || _blessSe == null || _curseSe == null || kind == None)
            {
                return;
            }
            SE_Stats wanted = kind == Blessing ? _blessSe : _curseSe;
            SE_Stats other = kind == Blessing ? _curseSe : _blessSe;
            // The same effect already active is left as it is, its timer untouched.
            if (man.HaveStatusEffect(wanted.NameHash()))
            {
                return;
            }
            // The two effects are exclusive: the opposite one is removed before the new one goes
            // on.
            if (man.HaveStatusEffect(other.NameHash()))
            {
                man.RemoveStatusEffect(other.NameHash(), true);
            }
            // Duration in minutes, floored at 1.
            float minutes = kind == Blessing
                ? Mathf.Max(1f, _blessMinutes?.Value ?? 30f)
                : Mathf.Max(1f, _curseMinutes?.Value ?? 30f);
            // Curse at 30 min gives 1800 s. A restored left of 700 keeps 700, and a saved 5000
            // after the setting dropped to 30 is capped at 1800. Left 0 or 1 takes the full 1800.
            wanted.m_ttl = left > 1f ? Mathf.Min(left, minutes * 60f) : minutes * 60f;

            // try/finally resets _adding even if the add throws, or NoRestartPatch would keep
            // letting other adds of these effects through.
            _adding = true;
            try
            {
                man.AddStatusEffect(wanted, true, 0, 0f);
            }
            finally
            {
                _adding = false;
            }

            // Only fresh grants (strike, death) announce themselves; restores from a save pass
            // false.
            if (tell)
            {
                // The shown minutes come from m_ttl, not the setting, e.g. a restored 700 s reads
                // 12 min.
                string text = kind == Blessing
                    ? string.Format(L("Odin's Blessing: skills +{0}%, experience +{1}% for {2} min",
                        "Благословение Одина: навыки +{0}%, опыт +{1}% на {2} мин"),
                        Mathf.RoundToInt(_blessSkill?.Value ?? 50f), Mathf.RoundToInt(_blessXp?.Value ?? 25f),
                        Mathf.RoundToInt(wanted.m_ttl / 60f))
                    : string.Format(L("Odin's Curse: skills −{0}%, experience −{1}% for {2} min",
                        "Проклятие Одина: навыки −{0}%, опыт −{1}% на {2} мин"),
                        Mathf.RoundToInt(_curseSkill?.Value ?? 50f), Mathf.RoundToInt(_curseXp?.Value ?? 50f),
                        Mathf.RoundToInt(wanted.m_ttl / 60f));
                player.Message(MessageHud.MessageType.Center, text);
            }
        }

        // ------------------------------------------------------------------
        // Death and respawn.
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            /// <summary>
            /// Builds the effects as the game starts and drops any death flag left from an earlier
            /// session.
            /// </summary>
            private static void Postfix()
            {
                Register();
                _diedThisSession = false;
            }
        }

        // OnDeath marks the death for the next spawn and drops the saved event.
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class DeathPatch
        {
            private static void Prefix(Player __instance)
            {
                // When the event or CurseOnDeath is off, this death records nothing and the saved
                // event is not touched here.
                if (__instance == null || __instance != Player.m_localPlayer || !Enabled
                    || (_curseOnDeath != null && !_curseOnDeath.Value))
                {
                    return;
                }
                _diedThisSession = true;
                // The static flag covers a respawn in the same session; the custom-data key goes
                // out with the player data, so the mark also holds after a reload.
                __instance.m_customData[DeathKey] = "1";
                // The effect held at death must not come back with its saved time.
                __instance.m_customData.Remove(SaveKey);
            }
        }

        // On spawn a marked death brings Odin's Curse; otherwise a saved event comes back
        // with its remaining time.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class SpawnPatch
        {
            private static void Postfix(Player __instance)
            {
                try
                {
                    // Other players and players without custom data are skipped.
                    if (__instance == null || __instance != Player.m_localPlayer || __instance.m_customData == null)
                    {
                        return;
                    }
                    // Ensures the templates exist before Give, whatever the order of Game.Start
                    // and spawn.
                    Register();
                    bool died = _diedThisSession || __instance.m_customData.ContainsKey(DeathKey);
                    // The death mark and the saved event are consumed before the Enabled check, so
                    // turning the event off cannot leave them for a later spawn.
                    __instance.m_customData.Remove(DeathKey);
                    _diedThisSession = false;
                    string saved = __instance.m_customData.TryGetValue(SaveKey, out string value) ? value : null;
                    __instance.m_customData.Remove(SaveKey);

                    if (!Enabled)
                    {
                        return;
                    }
                    // A death outranks a saved event: the saved time is already removed and the
                    // full Curse is given.
                    if (died && (_curseOnDeath == null || _curseOnDeath.Value))
                    {
                        Give(__instance, Curse, 0f, true);
                        return;
                    }
                    // The saved text is "kind;seconds" as SavePatch writes it, e.g. "1;845.5",
                    // parsed with the invariant culture. A wrong field count, a failed parse or 1
                    // s or less left restores nothing.
                    string[] parts = saved != null ? saved.Split(';') : null;
                    int kind;
                    float left;
                    if (parts != null && parts.Length == 2 && int.TryParse(parts[0], out kind)
                        && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out left)
                        && left > 1f)
                    {
                        Give(__instance, kind, left, false);
                    }
                }
                catch (Exception e)
                {
                    // Any failure only logs a warning, so a broken restore does not stop the
                    // spawn.
                    Shared.Log.LogWarning("QUAVETO: Odin's event could not be brought back: " + e.Message);
                }
            }
        }

        // The remaining time and the kind go with the other per-player data, so a closed game
        // brings the event back. A dead player has none - their effect is gone with them.
        [HarmonyPatch(typeof(Player), "Save")]
        private static class SavePatch
        {
            /// <summary>
            /// A prefix, so custom data is updated before the game's Save writes it.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer
                    || __instance.m_customData == null || _blessHash == 0)
                {
                    return;
                }
                SEMan man = __instance.GetSEMan();
                // The Blessing is looked up first; Give keeps the two exclusive, so at most one is
                // found.
                StatusEffect se = man?.GetStatusEffect(_blessHash) ?? man?.GetStatusEffect(_curseHash);
                // No effect or a dead player clears the key, so nothing is restored later.
                if (se == null || __instance.IsDead())
                {
                    __instance.m_customData.Remove(SaveKey);
                    return;
                }
                int kind = se.NameHash() == _blessHash ? Blessing : Curse;
                // Curse with 1234.56 s left is stored as "2;1234.6"; "0.#" keeps one decimal and
                // the invariant culture keeps '.' as the separator.
                __instance.m_customData[SaveKey] = kind.ToString(CultureInfo.InvariantCulture) + ";" +
                    se.GetRemaningTime().ToString("0.#", CultureInfo.InvariantCulture);
            }
        }

        // Only Give adds the two effects; any other attempt to add them is dropped.
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect",
            new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static class NoRestartPatch
        {
            // Returning false skips the game's method and hands the caller __result. Adds pass
            // while _adding is set, when the effect is null, before registration, or for any other
            // effect.
            private static bool Prefix(StatusEffect statusEffect, ref StatusEffect __result)
            {
                if (_adding || statusEffect == null || _blessHash == 0)
                {
                    return true;
                }
                int hash = statusEffect.NameHash();
                if (hash != _blessHash && hash != _curseHash)
                {
                    return true;
                }
                // The caller sees null, as if nothing was added, and the running effect keeps its
                // timer.
                __result = null;
                return false;
            }
        }
    }
}

/*
 * Clears a fixed list of harmful status effects from a character, then applies a Gates of Hel
 * status effect lasting the given number of seconds. Raise does the work, and Effect builds that
 * effect once and keeps it in a static field. Effect also copies the icon and start effects from
 * Staff_shield when ObjectDB exists.
 */
using UnityEngine;

namespace QUAVETO
{
    // Gates of Hel. Raising the shield strips harmful status effects from the
    // player and applies the Gates of Hel effect for the given duration.
    internal static class GatesShield
    {
        private const string EffectName = "SE_QUAVETO_GatesOfHel";

        // Removed on application.
        private static readonly int[] Harmful =
        {
            SEMan.s_statusEffectPoison,
            SEMan.s_statusEffectBurning,
            SEMan.s_statusEffectFrost,
            SEMan.s_statusEffectLightning,
            SEMan.s_statusEffectSpirit,
            SEMan.s_statusEffectSmoked,
            SEMan.s_statusEffectTared,
            SEMan.s_statusEffectWet,
            "SE_QUAVETO_Frostbite".GetStableHashCode(),
            "SE_QUAVETO_Frozen".GetStableHashCode(),
            "SE_QUAVETO_ChiefSlow".GetStableHashCode()
        };

        /// <summary>
        /// One shared instance is built on first use, so every Raise call writes its duration into
        /// the same object.
        /// </summary>
        private static StatusEffect _effect;

        internal static void Raise(Character player, float seconds)
        {
            SEMan se = player != null ? player.GetSEMan() : null;
            // A null player or SEMan ends the call before anything is removed.
            if (se == null) return;

            foreach (int hash in Harmful)
                if (se.HaveStatusEffect(hash))
                    se.RemoveStatusEffect(hash, quiet: true);

            StatusEffect effect = Effect();
            // When seconds is zero or negative, the cleanse still happens but no shield is
            // applied.
            if (effect == null || seconds <= 0f) return;

            effect.m_ttl = seconds;
            // Any active copy is removed first, then the instance is added again with resetTime.
            se.RemoveStatusEffect(effect.NameHash(), quiet: true);
            se.AddStatusEffect(effect, resetTime: true, itemLevel: 0, skillLevel: 0f);
        }

        private static StatusEffect Effect()
        {
            // After the first build this returns early, so if ObjectDB was null then, the icon is
            // never adopted later.
            if (_effect != null) return _effect;

            Shared.AddText("$se_quaveto_gates_of_hel", "Gates of Hel", "Врата Хель");
            Shared.AddText("$se_quaveto_gates_of_hel_tooltip", "Hel's shield takes every hit.",
                "Щит Хель принимает на себя любой удар.");

            _effect = ScriptableObject.CreateInstance<StatusEffect>();
            _effect.name = EffectName;
            _effect.m_name = "$se_quaveto_gates_of_hel";
            _effect.m_tooltip = "$se_quaveto_gates_of_hel_tooltip";

            // Adopt Staff_shield's own icon and start effects.
            StatusEffect vanilla = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect("Staff_shield".GetStableHashCode())
                : null;
            if (vanilla != null)
            {
                _effect.m_icon = vanilla.m_icon;
                _effect.m_startEffects = vanilla.m_startEffects;
            }
            return _effect;
        }
    }
}

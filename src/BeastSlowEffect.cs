using UnityEngine;

namespace QUAVETO
{
    internal sealed class BeastSlowEffect : SE_Stats
    {
        internal const string EffectName = "SE_QUAVETO_BeastSlow";

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);

            // itemLevel repurposed as duration in tenths of a second (3 → 0.3 s, 10 → 1.0 s).
            if (itemLevel > 0)
            {
                // Zero or negative itemLevel leaves the inherited m_ttl unchanged.
                m_ttl = itemLevel / 10f;
            }

            // skillLevel is a percent slowdown clamped to 0..90, so 50 gives -0.5 speed and 120
            // gives -0.9.
            m_speedModifier = -Mathf.Clamp(skillLevel, 0f, 90f) / 100f;
        }
    }
}

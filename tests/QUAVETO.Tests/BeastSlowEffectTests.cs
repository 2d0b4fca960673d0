/*
 * Adds the beastmaster slow to a spawned boar twice, each time with an item level and a skill
 * level, and checks the duration and speed it gets. The boar is destroyed in finally.
 */
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The beastmaster's slow: given with an item level (tenths of a second) and a skill level (percent slower).
    [Collection("mod")]
    public class BeastSlowEffectTests
    {
        public BeastSlowEffectTests() => Started.Ensure();

        [Fact]
        public void TheSlowLastsItsTenthsAndSlowsByItsPercentUpToNinety()
        {
            var creature = TestWorld.Creature("Boar");
            var go = creature.gameObject;
            try
            {
                var template = ScriptableObject.CreateInstance<BeastSlowEffect>();
                template.name = BeastSlowEffect.EffectName;
                // Item level 15 is 15 tenths, so 1.5 seconds, and skill 40 gives a speed modifier
                // of −0.4.
                var slow = (SE_Stats)creature.GetSEMan().AddStatusEffect(template, true, 15, 40f);
                Assert.Equal(1.5f, slow.m_ttl, 3);
                Assert.Equal(-0.4f, slow.m_speedModifier, 3);
                creature.GetSEMan().RemoveStatusEffect(slow.NameHash());
                // Skill 120 would give −1.2, which is held at −0.9; an item level of 0 is accepted
                // here.
                slow = (SE_Stats)creature.GetSEMan().AddStatusEffect(template, true, 0, 120f);
                Assert.Equal(-0.9f, slow.m_speedModifier, 3);
            }
            finally
            {
                Object.Destroy(go);
            }
        }
    }
}

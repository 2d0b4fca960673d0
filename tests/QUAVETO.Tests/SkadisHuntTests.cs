/*
 * Activates the one SkadisHunt found across all class pools, with damage set to 45% and speed to
 * 25%, and reads the status effect it puts on the player. Both settings are restored afterwards,
 * and Dispose removes the effect by its hash.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // Skadi's Hunt: a buff of more damage for every attack and faster movement, by its settings.
    [Collection("mod")]
    public class SkadisHuntTests : IDisposable
    {
        private static readonly int Hash = "SE_QUAVETO_SkadisHunt".GetStableHashCode();

        public SkadisHuntTests() => Started.Ensure();

        public void Dispose() => Player.m_localPlayer.GetSEMan().RemoveStatusEffect(Hash, true);

        private static ConfigEntry<float> Setting(string key) => TestWorld.Setting<float>("Abilities.Beastmaster", key);

        [Fact]
        public void TheHuntGivesItsDamageToEveryAttackAndItsSpeed()
        {
            // Single throws unless exactly one SkadisHunt exists across all pools.
            var hunt = Abilities.Classes.SelectMany(c => c.Pool).OfType<SkadisHunt>().Single();
            ConfigEntry<float> damage = Setting("SkadisHuntDamagePercent"), speed = Setting("SkadisHuntSpeedPercent");
            var kept = (damage.Value, speed.Value);
            damage.Value = 45f;
            speed.Value = 25f;
            try
            {
                Assert.True(hunt.Activate(Player.m_localPlayer));
                var effect = (SE_Stats)Player.m_localPlayer.GetSEMan().GetStatusEffect(Hash);
                // 45% damage becomes a factor of 1.45, while 25% speed stays as 0.25;
                // SkillType.All lets every attack skill use the damage.
                Assert.Equal((1.45f, 0.25f, Skills.SkillType.All), (effect.m_damageModifier, effect.m_speedModifier, effect.m_modifyAttackSkill));
            }
            finally
            {
                (damage.Value, speed.Value) = kept;
            }
        }
    }
}

/*
 * Checks that the Death Bolt recipe makes twenty bolts from five Blackwood, one YggdrasilWood and
 * two CelestialFeather, and that changing the Damage and Enabled settings at once updates the item
 * and recipe objects fetched before the change.
 */
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // The Death Bolt: a carapace bolt copy made at the black forge, its damage and recipe following the settings.
    [Collection("mod")]
    public class DeathBoltTests
    {
        public DeathBoltTests() => Started.Ensure();

        /// <summary>
        /// Reads an entry of the DeathBolt config section, so the keys below are short names within
        /// it.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string key) => TestWorld.Setting<T>("DeathBolt", key);

        [Fact]
        public void TwentyBoltsComeOfFeathersAndWoodAndTheSettingsSetDamageAndRecipe()
        {
            // The item data and recipe are fetched once, before any setting changes, so the later
            // asserts only pass if the settings write into these same live objects.
            var bolt = ObjectDB.instance.GetItemPrefab(DeathBolt.Prefab).GetComponent<ItemDrop>().m_itemData;
            var recipe = ObjectDB.instance.GetRecipe(bolt);
            Assert.Equal(20, recipe.m_amount);
            Assert.Equal(new[] { ("Blackwood", 5), ("YggdrasilWood", 1), ("CelestialFeather", 2) },
                recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));

            var damage = Setting<float>("Damage");
            float kept = damage.Value;
            try
            {
                damage.Value = 120f;
                Assert.Equal(120f, bolt.m_shared.m_damages.m_pierce);
                Setting<bool>("Enabled").Value = false;
                Assert.False(recipe.m_enabled);
            }
            finally
            {
                // Restored in finally so later tests in the shared "mod" collection see the kept
                // damage even when an assert fails.
                damage.Value = kept;
                Setting<bool>("Enabled").Value = true;
            }
        }
    }
}

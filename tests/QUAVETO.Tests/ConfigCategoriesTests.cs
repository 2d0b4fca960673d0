/*
 * An older config file is simulated by writing text into a fresh folder and opening a ConfigFile
 * over it. Entries are then bound through ConfigCategories.BindConfig. Saved values must survive
 * the move into numbered category sections. The author's defaults replace the code's unless a
 * range rules them out.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    // A config saved by an older version: its values move to the numbered sections, and the author's defaults take the code's place.
    [Collection("mod")]
    public class ConfigCategoriesTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a new folder, deleted with its contents in Dispose.
        /// </summary>
        private readonly string _folder = Path.Combine(Started.Folder, "older-config-" + Guid.NewGuid().ToString("N"));

        public ConfigCategoriesTests() => Started.Ensure();

        public void Dispose() => Directory.Delete(_folder, true);

        // The config file of a start, over the lines an older version saved.
        private ConfigFile Older(string lines)
        {
            Directory.CreateDirectory(_folder);
            var path = Path.Combine(_folder, "quaveto.quaveto.cfg");
            File.WriteAllText(path, lines);
            // This is ConfigFile(path, saveOnInit: false), so the file is written only when Save
            // is called. The binding flags find the constructor whatever its access.
            return (ConfigFile)Activator.CreateInstance(typeof(ConfigFile), BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
                null, new object[] { path, false }, null);
        }

        [Fact]
        public void SavedValuesMoveFromPlainAndRenamedSectionsIntoTheirCategory()
        {
            var config = Older("[Fires]\nBonfireNoSpawnRadius = 70\n\n[Spawns]\nMeadows = 150\n");
            // The saved 70 wins over the code's 50, even though the section is now named by
            // category.
            Assert.Equal(70f, ConfigCategories.BindConfig(config, "Fires", "BonfireNoSpawnRadius", 50f, "EN: a RU: б").Value);
            // The old key in Spawns is moved to its new section and name before it is bound.
            config.MoveKey("Spawns", "Meadows", "Biomes.Meadows", "SpawnPercent");
            Assert.Equal(150, ConfigCategories.BindConfig(config, "Biomes.Meadows", "SpawnPercent", 100, "EN: a RU: б").Value);
            config.Save();
            var text = File.ReadAllText(config.ConfigFilePath);
            // The value is saved under the numbered category, and the plain section is gone.
            Assert.Contains("[22 QoL | Fires]", text);
            Assert.DoesNotContain("[Fires]", text);
        }

        [Fact]
        public void TheAuthorsDefaultTakesTheCodesPlaceUnlessOutOfRange()
        {
            var config = Older("");
            var bolt = ConfigCategories.BindConfig(config, "Ballista", "BoltDamagePercent", 100f, "EN: a RU: б");
            // 187.5 replaces the code's 100, as both the value and the default.
            Assert.Equal((187.5f, 187.5f), (bolt.Value, (float)bolt.DefaultValue));
            var narrow = ConfigCategories.BindConfig(config, "Ballista", "HomingRange", 5f, "EN: a RU: б", true, null,
                new AcceptableValueRange<float>(1f, 10f));
            // With a range of 1 to 10, the code's 5 stays.
            Assert.Equal(5f, narrow.Value);
        }
    }
}

/*
 * The plugin's own config, as written at start, is checked on three points. Section names carry a
 * numbered category. A description is kept in the language chosen when it is bound. The reset
 * switch puts every entry back to its default. The tests bind probe entries into
 * Plugin.Instance.Config and read the file at Started.ConfigFile.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace QUAVETO.Tests
{
    [Collection("mod")]
    public class ConfigTests
    {
        public ConfigTests() => Started.Ensure();

        private static ConfigFile Config => Plugin.Instance.Config;

        [Fact]
        public void StartWritesEverySectionUnderItsNumberedCategory()
        {
            var sections = File.ReadAllLines(Started.ConfigFile).Where(l => l.StartsWith("[")).ToList();
            Assert.Contains("[00 Общее | Language]", sections);
            Assert.Contains("[00 Общее | Reset]", sections);
            // Every section is two digits, a space, the category, " | " and the section name.
            Assert.All(sections, s => Assert.Matches(@"^\[\d\d [^|]+ \| [^\]]+\]$", s));
        }

        [Fact]
        public void DescriptionsKeepTheChosenLanguage()
        {
            // The start resolved Auto to English here (no game language, an invariant culture).
            ConfigCategories.BindConfig(Config, "Hud", "EnglishProbe", 1, "EN: Speed of the thing RU: Скорость штуки", false);
            // The language switch lives in the Language section of the 00 Общее category.
            var language = (ConfigEntry<ConfigCategories.DescriptionLanguage>)Config[new ConfigDefinition("00 Общее | Language", "Language")];
            try
            {
                language.Value = ConfigCategories.DescriptionLanguage.RU;
                // BindLanguage reads the switch again, so the next BindConfig writes Russian. The
                // finally block sets Auto and rebinds.
                ConfigCategories.BindLanguage(Config);
                ConfigCategories.BindConfig(Config, "Hud", "RussianProbe", 1, "EN: Size of the thing RU: Размер штуки", false);
            }
            finally
            {
                language.Value = ConfigCategories.DescriptionLanguage.Auto;
                ConfigCategories.BindLanguage(Config);
            }
            // Each probe keeps the text of the language in force when it was bound, although the
            // language changed between the two.
            Config.Save();
            var text = File.ReadAllText(Started.ConfigFile);
            Assert.Contains("## Speed of the thing\n", text);
            Assert.Contains("## Размер штуки\n", text);
            Assert.DoesNotContain("Скорость штуки", text);
            Assert.DoesNotContain("Size of the thing", text);
        }

        [Fact]
        public void ResetSwitchSetsEverySettingBackToItsDefault()
        {
            var probe = ConfigCategories.BindConfig(Config, "Hud", "ResetProbe", 5, "EN: probe RU: проба", false);
            probe.Value = 9;
            var reset = (ConfigEntry<bool>)Config[new ConfigDefinition("00 Общее | Reset", "ResetAllToDefaults")];
            reset.Value = true;
            // Three frames let the plugin see the switch and carry out the reset.
            Host.World.Step(3);
            Assert.Equal(5, probe.Value);
            Assert.False(reset.Value);
            // A copy of the file from before the reset is kept beside it.
            Assert.True(File.Exists(Started.ConfigFile + ".before-reset"));
            Assert.Contains("ResetAllToDefaults = false", File.ReadAllText(Started.ConfigFile));
        }
    }
}

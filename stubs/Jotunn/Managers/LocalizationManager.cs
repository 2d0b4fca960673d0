// Stands in for Jotunn.Managers.LocalizationManager: keeps a mod's translations and hands the game's Localization those of its language.
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => _localization;

        // The words of the game's language, English where that language has none.
        internal void Apply()
        {
            var game = Localization.instance;
            if (game == null) return;
            var english = _localization.GetTranslations("English");
            if (english != null) foreach (var word in english) game.AddWord(word.Key, word.Value);
            var language = game.GetSelectedLanguage();
            if (language == "English") return;
            var selected = _localization.GetTranslations(language);
            if (selected != null) foreach (var word in selected) game.AddWord(word.Key, word.Value);
        }
    }
}

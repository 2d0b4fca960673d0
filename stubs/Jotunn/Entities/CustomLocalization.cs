// Stands in for Jotunn.Entities.CustomLocalization: a mod's translations, kept per language.
using System;
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        public void AddTranslation(ref string language, ref string key, string text)
        {
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(key)) return;
            if (!_languages.TryGetValue(language, out var words))
                _languages[language] = words = new Dictionary<string, string>(StringComparer.Ordinal);
            words[key.TrimStart('$')] = text;
        }

        // The words of one language, or null when it has none.
        internal IReadOnlyDictionary<string, string> GetTranslations(string language) =>
            language != null && _languages.TryGetValue(language, out var words) ? words : null;
    }
}

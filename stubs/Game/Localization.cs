// Stands in for the game's text table (Localization): $tokens replaced by the words added for the language in use.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    public static Localization instance = new Localization();

    /// <summary>The language in use.</summary>
    public string m_language = "English";

    /// <summary>The words added, by token without its '$'.</summary>
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value)
    {
        m_translations[key.TrimStart('$')] = value;
    }

    /// <summary>Each $token with a word added is replaced by that word; other text stays.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var result = new StringBuilder(text.Length);
        int index = 0;
        while (index < text.Length)
        {
            char c = text[index];
            if (c != '$')
            {
                result.Append(c);
                index++;
                continue;
            }
            int end = index + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string token = text.Substring(index + 1, end - index - 1);
            if (token.Length > 0 && m_translations.TryGetValue(token, out string word)) result.Append(word);
            else result.Append(text, index, end - index);
            index = end;
        }
        return result.ToString();
    }
}

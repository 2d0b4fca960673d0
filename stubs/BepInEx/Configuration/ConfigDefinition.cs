// Stands in for BepInEx.Configuration.ConfigDefinition: the section and key that name a setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
            // Both must stay whole when written as "[Section]" and "Key = value" lines and read back.
            if (section.Trim() != section || section.IndexOfAny(new[] { '[', ']', '\n', '\r' }) >= 0)
                throw new ArgumentException("A section cannot hold [, ], line breaks or outer spaces: " + section, nameof(section));
            // BepInEx rejects more characters in both section and key, such as tabs, backslashes
            // and quotes; this stub lets them through.
            if (key.Length == 0 || key.Trim() != key || key.IndexOfAny(new[] { '=', '\n', '\r' }) >= 0 || key[0] == '#' || key[0] == '[')
                throw new ArgumentException("A key cannot be empty, hold = or line breaks, start with # or [ or have outer spaces: " + key, nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Section) * 397 ^ StringComparer.Ordinal.GetHashCode(Key);

        /// <summary>
        /// BepInEx gives Section.Key here, not this bracketed form.
        /// </summary>
        public override string ToString() => "[" + Section + "] " + Key;
    }
}

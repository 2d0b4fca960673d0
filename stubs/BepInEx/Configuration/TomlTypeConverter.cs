// Stands in for BepInEx.Configuration.TomlTypeConverter: turns setting values into the text of a .cfg line and back.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// BepInEx also converts other number types, decimal, Color, vectors, Quaternion and
        /// KeyboardShortcut, and takes custom converters; this stub knows only these seven kinds.
        /// </summary>
        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(long)
            || type == typeof(float) || type == typeof(double);

        public static object ConvertToValue(string value, Type valueType)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            var text = value.Trim();
            var inv = CultureInfo.InvariantCulture;
            if (valueType == typeof(string)) return Unescape(text);
            if (valueType.IsEnum) return Enum.Parse(valueType, text, true);
            if (valueType == typeof(bool)) return bool.Parse(text);
            if (valueType == typeof(int)) return int.Parse(text, NumberStyles.Integer, inv);
            if (valueType == typeof(long)) return long.Parse(text, NumberStyles.Integer, inv);
            if (valueType == typeof(float)) return float.Parse(text, NumberStyles.Float, inv);
            if (valueType == typeof(double)) return double.Parse(text, NumberStyles.Float, inv);
            throw new ArgumentException("No converter for settings of type " + valueType.FullName + ".", nameof(valueType));
        }

        internal static string ConvertToString(object value, Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            var inv = CultureInfo.InvariantCulture;
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType.IsEnum) return value.ToString();
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(int)) return ((int)value).ToString(inv);
            if (valueType == typeof(long)) return ((long)value).ToString(inv);
            if (valueType == typeof(float)) return ((float)value).ToString("R", inv);
            if (valueType == typeof(double)) return ((double)value).ToString("R", inv);
            throw new ArgumentException("No converter for settings of type " + valueType.FullName + ".", nameof(valueType));
        }

        // A string stays on its one line and keeps its outer spaces: backslash, line breaks and tabs are
        // written as \\, \n, \r and \t, and a space at either end as \s.
        private static string Escape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                switch (c)
                {
                    // BepInEx has no \s escape, and it also escapes quotes and other control
                    // characters.
                    case ' ' when i == 0 || i == text.Length - 1: result.Append("\\s"); break;
                    case '\\': result.Append("\\\\"); break;
                    case '\n': result.Append("\\n"); break;
                    case '\r': result.Append("\\r"); break;
                    case '\t': result.Append("\\t"); break;
                    default: result.Append(c); break;
                }
            }
            return result.ToString();
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var result = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c != '\\' || i + 1 == text.Length) { result.Append(c); continue; }
                var next = text[++i];
                switch (next)
                {
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    case 's': result.Append(' '); break;
                    case '\\': result.Append('\\'); break;
                    default: result.Append('\\').Append(next); break;
                }
            }
            return result.ToString();
        }
    }
}

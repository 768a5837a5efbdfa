// Stand-in for BepInEx's TomlTypeConverter: setting values to and from the config file's text, invariant culture.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// This stub passes any IConvertible type. BepInEx accepts only types with a registered
        /// converter, and adds Unity's Color, vectors and Quaternion, which this stub lacks.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type.IsEnum || typeof(IConvertible).IsAssignableFrom(type);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (CanConvert(valueType)) return Convert.ToString(value, Inv);
            throw new InvalidOperationException("Cannot convert a setting of type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            if (CanConvert(valueType)) return Convert.ChangeType(value.Trim(), valueType, Inv);
            throw new InvalidOperationException("Cannot convert a setting of type " + valueType);
        }

        // A string setting stays on its one line: backslashes and line breaks are escaped.
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}

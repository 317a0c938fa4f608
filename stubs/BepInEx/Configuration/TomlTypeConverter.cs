// Stand-in for BepInEx's TomlTypeConverter: how a setting's value is written in and read from the
// .cfg text. bool as true/false, numbers in the invariant culture, enums by name (case ignored on
// reading, numbers accepted), strings with \ escapes for backslash, newline, CR and tab.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Turns setting values into config-file text and back: strings with backslash escapes, bools
    /// as true or false, enums by name, and other primitives and decimal through invariant-culture
    /// conversion. Text that does not read as the type throws FormatException.
    /// </summary>
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // This stub accepts only strings, bools, enums, primitive numbers and decimal. BepInEx
            // also accepts Color, Vector2, Vector3, Vector4, Quaternion, and any type registered
            // through AddConverter.
            return type == typeof(string) || type == typeof(bool) || type.IsEnum
                || (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type)) || type == typeof(decimal);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null) return "";
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        // Throws FormatException when the text does not read as the type.
        public static object ConvertToValue(string value, Type valueType)
        {
            value = value ?? "";
            if (valueType == typeof(string)) return Unescape(value);
            var s = value.Trim();
            if (valueType == typeof(bool))
            {
                if (bool.TryParse(s, out var b)) return b;
                throw new FormatException("'" + value + "' is not true or false");
            }
            if (valueType.IsEnum)
            {
                if (Enum.TryParse(valueType, s, true, out var e)) return e;
                throw new FormatException("'" + value + "' is not one of " + string.Join(", ", Enum.GetNames(valueType)));
            }
            if (valueType == typeof(float) || valueType == typeof(double) || valueType == typeof(decimal))
                s = s.Replace(',', '.');
            try
            {
                return Convert.ChangeType(s, valueType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is OverflowException)
            {
                throw new FormatException("'" + value + "' is not a " + valueType.Name, ex);
            }
        }

        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}

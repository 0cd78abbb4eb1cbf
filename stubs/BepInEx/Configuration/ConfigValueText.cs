// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): turns setting values into the text
// stored in a .cfg file and back (bool, numbers in invariant culture, strings, enums such as KeyCode).
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public static class ConfigValueText
    {
        public static bool CanConvert(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || IsNumber(type);
        }

        private static bool IsNumber(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return !type.IsEnum;
                default:
                    return false;
            }
        }

        public static string ToText(object value, Type type)
        {
            if (!CanConvert(type))
            {
                throw new NotSupportedException($"Config values of type {type.FullName} are not supported.");
            }
            if (value == null)
            {
                return "";
            }
            if (type == typeof(string))
            {
                return Escape((string)value);
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type.IsEnum)
            {
                return value.ToString();
            }
            return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
        }

        /// <summary>Parses text from a .cfg file; throws FormatException when it does not fit the type.</summary>
        public static object FromText(string text, Type type)
        {
            if (!CanConvert(type))
            {
                throw new NotSupportedException($"Config values of type {type.FullName} are not supported.");
            }
            text = text?.Trim() ?? "";
            if (type == typeof(string))
            {
                return Unescape(text);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type.IsEnum)
            {
                try
                {
                    return Enum.Parse(type, text, true);
                }
                catch (ArgumentException ex)
                {
                    throw new FormatException($"'{text}' is not a value of {type.Name}.", ex);
                }
            }
            try
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (OverflowException ex)
            {
                throw new FormatException($"'{text}' is out of range for {type.Name}.", ex);
            }
        }

        public static bool TryFromText(string text, Type type, out object value)
        {
            try
            {
                value = FromText(text, type);
                return true;
            }
            catch (FormatException)
            {
                value = null;
                return false;
            }
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0)
            {
                return s;
            }
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}

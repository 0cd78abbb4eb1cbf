// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): the (section, key) address of a
// setting, compared by value so it can key dictionaries and hash sets.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            CheckName(section, nameof(section));
            CheckName(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        private static void CheckName(string value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
            // The stub rejects '\r' but, unlike BepInEx, also accepts backslashes and single or
            // double quotes in section and key names.
            if (value.Trim() != value || value.IndexOfAny(new[] { '=', '\n', '\r', '\t', '[', ']' }) >= 0)
            {
                throw new ArgumentException($"'{value}' cannot be used as a config {name}: no surrounding spaces, '=', brackets or line breaks.", name);
            }
        }

        public bool Equals(ConfigDefinition other)
        {
            return other is not null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key));

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !(left == right);

        public override string ToString() => Section + "." + Key;
    }
}

// Stand-in for BepInEx's ConfigDefinition and ConfigDescription: the section/key that names a
// setting (equal by value, so it can key dictionaries such as OrphanedEntries) and the text and
// allowed values that describe it.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        // Characters that would break the .cfg lines.
        private static void Check(string s, string what)
        {
            if (s == null) throw new ArgumentNullException(what);
            if (s.Trim() != s) throw new ArgumentException("Cannot use whitespace at the start or end of a " + what, what);
            if (s.IndexOfAny(new[] { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("The " + what + " '" + s + "' holds a character not allowed in a config file", what);
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode()
        {
            return (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        }

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => ReferenceEquals(a, b) || (a is object && a.Equals(b));
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        /// <summary>
        /// The tags argument is ignored in this stub, whereas BepInEx keeps it in the description's
        /// Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }
}

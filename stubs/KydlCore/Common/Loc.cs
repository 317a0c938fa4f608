// Replacement for KydlCore's Loc: the mod's text table. T formats a key's text with its arguments
// (a missing key gives the key itself); Token gives the game's "$key" form and teaches the game's
// Localization the text, now or when the world comes up.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KydlCore.Common
{
    public static class Loc
    {
        private static readonly Dictionary<string, string> Table = new Dictionary<string, string>();
        private static readonly HashSet<string> Tokens = new HashSet<string>();

        public static void Register(Dictionary<string, string> table)
        {
            if (table == null) return;
            lock (Table)
            {
                foreach (var pair in table) Table[pair.Key] = pair.Value;
            }
            Teach();
        }

        public static string T(string key, params object[] args)
        {
            if (key == null) return "";
            string text;
            lock (Table)
            {
                if (!Table.TryGetValue(key, out text)) return key;
            }
            if (args == null || args.Length == 0) return text;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        public static string Token(string key)
        {
            lock (Table) Tokens.Add(key);
            Teach();
            return "$" + key;
        }

        // Hands every token's text to the game's Localization, if there is one yet.
        internal static void Teach()
        {
            var loc = Localization.instance;
            if (loc == null) return;
            List<string> keys;
            lock (Table) keys = new List<string>(Tokens);
            foreach (var k in keys) loc.AddWord(k, T(k));
        }
    }
}

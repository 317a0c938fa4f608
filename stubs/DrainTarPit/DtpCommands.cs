// Replacement for DrainTarPit's console side: the `dtp` console command, which hands
// `dtp <word> args...` to PoolHooks.Commands[word](args) and otherwise prints its help line, and
// DtpCommands.Print, which writes a line to the game console.
using System;
using System.Collections.Generic;

namespace DrainTarPit.Debug
{
    public static class DtpCommands
    {
        public static void Print(string line)
        {
            if (line == null) return;
            if (global::Console.instance != null) global::Console.instance.Print(line);
            else DtpLog.Info("[dtp] " + line);
        }

        // The words after "dtp".
        internal static void Run(string[] words)
        {
            Action<string[]> act;
            if (words == null || words.Length == 0 || !PoolHooks.Commands.TryGetValue(words[0], out act) || act == null)
            {
                Print(Help());
                return;
            }
            var rest = new string[words.Length - 1];
            Array.Copy(words, 1, rest, 0, rest.Length);
            try
            {
                act(rest);
            }
            catch (Exception e)
            {
                Print("dtp " + words[0] + " failed: " + e.GetType().Name + ": " + e.Message);
                DtpLog.Warn("dtp " + words[0] + " failed: " + e);
            }
        }

        internal static string Help()
        {
            var words = new List<string>();
            foreach (var kv in PoolHooks.Commands)
                if (kv.Value != null) words.Add(kv.Key);
            if (words.Count == 0) return "dtp: no commands (no pool mod has hooked into DrainTarPit)";
            words.Sort(StringComparer.OrdinalIgnoreCase);
            return "dtp <command> [args]: " + string.Join(" | ", words)
                + (string.IsNullOrEmpty(PoolHooks.PoolsMod) ? "" : "  (from " + PoolHooks.PoolsMod + ")");
        }
    }
}

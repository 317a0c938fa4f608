// Test helper: one game per test, started as the host starts it (examples/Host's Session), in a
// game folder of its own; Run carries out host lines and returns what they printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaterAndTarPools.Tests
{
    internal sealed class Game : IDisposable
    {
        internal readonly List<string> Lines = new List<string>();
        internal readonly string Dir;
        internal readonly Session Session;

        internal Game(Action<string> prepare = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "wtp-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            prepare?.Invoke(Path.Combine(Dir, "BepInEx", "config"));
            Session = Session.Start(Dir, Lines.Add);
        }

        internal string ConfigDir => Path.Combine(Dir, "BepInEx", "config");

        internal string Log => string.Join("\n", Lines);

        internal string Run(params string[] lines)
        {
            var from = Lines.Count;
            foreach (var l in lines) Session.Run(l);
            return string.Join("\n", Lines.Skip(from));
        }

        public void Dispose()
        {
            Session.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}

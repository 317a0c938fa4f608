// Test helper: one game per test, started as the host starts it (examples/Host's Session), in a
// game folder of its own; Run carries out host lines and returns what they printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
            Directory.CreateDirectory(ConfigDir);
            // The tests pump in strokes of half a cubic metre (DrainTarPit's default is 6), so a
            // small dug bowl takes several strokes before it is full.
            File.WriteAllText(Path.Combine(ConfigDir, "com.velvemex.DrainTarPit.cfg"), "[Pump]\nVolumePerStroke = 0.5\n");
            prepare?.Invoke(ConfigDir);
            // The mod's DLL stays loaded between the games of one test run while game time starts
            // again at 0: the sign piece's once-per-process guard, the time of the next world
            // style check and the copies of the ocean look and the styles are cleared, as a new
            // game process would have them.
            typeof(Plugin).GetField("_signRegistered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(WaterAndTarPools.Signs.PoolStyles).GetField("_nextWorldCheck", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            WaterAndTarPools.Visuals.PoolWater.ResetLook(true);
            foreach (DrainTarPit.WaterStyleOption style in Enum.GetValues(typeof(DrainTarPit.WaterStyleOption)))
                WaterAndTarPools.Visuals.PoolWater.ResetStyle(style);
            // Tunables live in memory only, so a new process starts them at their defaults.
            foreach (var t in KydlCore.Common.Tunable.All) t.BoxedValue = t.GetType().GetProperty("DefaultValue").GetValue(t);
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

// The start: plays the host's part for WaterAndTarPools. It loads the plug-ins the way BepInEx
// does, starts the stand-in world, runs frames and reads lines from standard input (see README).
using System;
using System.IO;

namespace Host
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // A game folder of its own (BepInEx/config lives in it), next to the host by default.
            var game = Path.Combine(AppContext.BaseDirectory, "game");
            for (var i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--game") game = Path.GetFullPath(args[i + 1]);

            using (var session = Session.Start(game, line => { System.Console.WriteLine(line); System.Console.Out.Flush(); }))
            {
                string line;
                while ((line = System.Console.ReadLine()) != null)
                {
                    if (!session.Run(line)) break;
                }
            }
            return 0;
        }
    }
}

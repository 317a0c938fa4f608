// Stand-in for BepInEx's BepInEx.Logging.ConsoleLogListener: writes each line, in BepInEx's
// "[Level  :Source] text" shape, to a text writer (standard output by default). Not added by
// default; the host adds it.
using System.IO;

namespace BepInEx.Logging
{
    public class ConsoleLogListener : ILogListener
    {
        private readonly TextWriter _out;
        public LogLevel Filter { get; set; } = LogLevel.All;

        public ConsoleLogListener() : this(null) { }

        public ConsoleLogListener(TextWriter writer)
        {
            _out = writer;
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & Filter) == 0) return;
            var w = _out ?? System.Console.Out;
            lock (w) w.WriteLine(eventArgs.ToString());
        }
    }
}

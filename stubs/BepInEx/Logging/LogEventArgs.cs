// Stand-in for BepInEx's BepInEx.Logging.LogEventArgs, ILogSource and ILogListener: one log line
// as a source raises it and a listener receives it.
using System;

namespace BepInEx.Logging
{
    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        // BepInEx's line shape: the level padded to 7, then the source name, e.g.
        // "[Info   :WaterAndTarPools] text".
        public override string ToString()
        {
            return "[" + Level.ToString().PadRight(7) + ":" + (Source != null ? Source.SourceName : "?") + "] " + Data;
        }
    }

    public interface ILogSource
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }
}

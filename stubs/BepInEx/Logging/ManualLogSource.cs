// Stand-in for BepInEx's BepInEx.Logging.ManualLogSource: a named source whose lines reach every
// listener of Logger once the source is in Logger.Sources (CreateLogSource puts it there).
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource : ILogSource, IDisposable
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void Dispose()
        {
            Logger.Sources.Remove(this);
        }
    }
}

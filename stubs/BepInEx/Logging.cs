// Stand-in for BepInEx (logging), not the real library.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        // The console line, in BepInEx's layout.
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        // Every source raises this (tests and the host listen here). Debug lines are raised but,
        // as in BepInEx's default console filter, not printed.
        public static event EventHandler<LogEventArgs> LogEvent;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            lock (Gate)
            {
                if (level != LogLevel.Debug)
                {
                    System.Console.Out.WriteLine(args.ToString());
                    System.Console.Out.Flush();
                }
            }
            LogEvent?.Invoke(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

// Stand-in for BepInEx 5's logging (BepInEx.Logging): a named log source that writes
// "[Level:Source] message" to the console and reports every line to the host through an event.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level}:{Source?.SourceName}] {Data}";
    }

    public class ManualLogSource
    {
        /// <summary>Raised for every line from every source (host hook for tests).</summary>
        public static event EventHandler<LogEventArgs> AnyLogged;

        /// <summary>Levels written to the console; the events fire for all levels.</summary>
        public static LogLevel ConsoleLevels { get; set; } = LogLevel.All;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>Raised for every line from this source.</summary>
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            if ((ConsoleLevels & level) != 0)
            {
                System.Console.WriteLine(args.ToString());
            }
            LogEvent?.Invoke(this, args);
            AnyLogged?.Invoke(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

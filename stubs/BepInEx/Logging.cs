// Stand-in for BepInEx's logging: each line goes to the console and to the listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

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

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        // Everyone who reads the log: the host adds itself here.
        public static readonly List<ILogListener> Listeners = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// Prints to the console and calls every listener itself; in BepInEx a source only raises
        /// LogEvent, and Logger forwards it to listeners when the source is registered.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            Console.WriteLine(args);
            LogEvent?.Invoke(this, args);
            foreach (var listener in Logger.Listeners.ToArray()) listener.LogEvent(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

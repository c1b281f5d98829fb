// Stand-in for BepInEx.Logging: a log source that prints each line to stdout as "[Level  :Source] text".
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>Raised for every line, after it is printed.</summary>
        public event Action<LogLevel, string> LogEvent;

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "null";
            System.Console.WriteLine($"[{level,-7}:{SourceName}] {text}");
            LogEvent?.Invoke(level, text);
        }

        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

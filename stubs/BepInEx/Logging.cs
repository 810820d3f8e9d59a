// Stand-in for BepInEx.Logging (BepInEx is not available here): log sources write "[Level: Source] text"
// lines to the console and to any listener.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            Logger.Raise(this, level, data);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        static readonly List<ManualLogSource> sources = new List<ManualLogSource>();

        /// <summary>Every line any source writes, for a host program that wants to read them back.</summary>
        public static event Action<ManualLogSource, LogLevel, object> LogWritten;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            sources.Add(s);
            return s;
        }

        internal static void Raise(ManualLogSource s, LogLevel level, object data) => LogWritten?.Invoke(s, level, data);
    }
}

// Stand-in for the BepInEx loader (BepInEx.Logging): log sources and the central log sink.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63,
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data?.ToString() ?? "");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>Every formatted line, in order. Lock on this list when reading it from another thread.</summary>
        public static List<string> Lines { get; } = new List<string>();
        public static bool EchoToConsole { get; set; } = true;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        // Composite levels are shown by their most severe flag.
        static string LevelName(LogLevel level)
        {
            for (int b = 1; b <= 32; b <<= 1)
                if (((int)level & b) != 0) return ((LogLevel)b).ToString();
            return "None";
        }

        internal static void Write(LogLevel level, string source, string message)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", LevelName(level), source, message);
            lock (Lines) Lines.Add(line);
            if (EchoToConsole) Console.Out.WriteLine(line);
        }
    }
}

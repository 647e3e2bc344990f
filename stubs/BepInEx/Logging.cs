// Stand-in for BepInEx 5 (BepInEx.Logging): log sources writing "[Level  :Source] text" lines to the console and to
// BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx 5 also defines None = 0, Fatal = 1, Debug = 32 and All, but only these four levels
    /// exist here.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16 }

    public static class Logger
    {
        static readonly object Gate = new object();
        static StreamWriter s_File;

        internal static void OpenLogFile(string path)
        {
            lock (Gate)
            {
                s_File?.Dispose();
                s_File = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }
        }

        internal static void Write(string line, bool console)
        {
            lock (Gate)
            {
                if (console) Console.WriteLine(line);
                s_File?.WriteLine(line);
            }
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Write(level, data, console: true);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        internal void Write(LogLevel level, object data, bool console)
            => Logger.Write($"[{level,-7}:{SourceName,10}] {data}", console);
    }
}

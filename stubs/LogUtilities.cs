// Stand-in for the maker's Melmedex.HPC.LogUtilities library: a plain line logger that writes to
// the console or to a service log file.
using System;
using System.Collections.Generic;
using System.IO;

namespace Melmedex.HPC.LogUtilities
{
    public enum LogLevel { Debug, Info, Fatal }

    public enum ServiceLogType { Service }

    public static class LogService
    {
        private static readonly object Gate = new object();
        private static TextWriter writer;
        // Lines logged before a destination is chosen; null once the cache is disabled.
        private static List<string> cache = new List<string>();

        /// <summary>Minimum level that is written.</summary>
        public static LogLevel LogLevel { get; set; } = LogLevel.Info;

        /// <summary>Formats only when arguments are given, so messages holding braces pass as they are.</summary>
        public static void Info(string format, params object[] args)
        {
            Write(LogLevel.Info, args.Length > 0 ? string.Format(format, args) : format);
        }

        public static void Fatal(string message)
        {
            Write(LogLevel.Fatal, message);
        }

        public static void DisableCache()
        {
            lock (Gate) cache = null;
        }

        internal static void SetDestination(TextWriter destination)
        {
            lock (Gate)
            {
                writer = destination;
                cache?.ForEach(writer.WriteLine);
                cache?.Clear();
            }
        }

        private static void Write(LogLevel level, string message)
        {
            if (level < LogLevel) return;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message;
            lock (Gate)
            {
                if (writer != null) writer.WriteLine(line);
                else cache?.Add(line);
            }
        }
    }

    public static class LogServiceHelper
    {
        public static void RedirectLoggingToConsole()
        {
            LogService.SetDestination(Console.Out);
        }

        /// <summary>Writes the log to logs/NAME+INSTANCEID.log under the working directory.</summary>
        public static void StartServiceLog(string name, string instanceId, ServiceLogType type)
        {
            string folder = Path.Combine(Environment.CurrentDirectory, "logs");
            Directory.CreateDirectory(folder);
            var stream = new FileStream(Path.Combine(folder, name + instanceId + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            LogService.SetDestination(new StreamWriter(stream) { AutoFlush = true });
        }
    }
}

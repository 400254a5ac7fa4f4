/*
 * Keeps a debug log path beside the application, fixed once per process by the static constructor,
 * together with a lock, an optional writer, a console-echo flag and per-key timestamps for a 500
 * ms throttle.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RALBENOR.Utils
{
    public static class ClaudeDebugLog
    {
        private static readonly object _lock = new();
        private static StreamWriter? _writer;
        private static readonly string _filePath;
        public static bool EchoToConsole { get; set; } = false;
        private static readonly Dictionary<string, DateTime> _throttleTimes = new();
        private static readonly TimeSpan _throttleInterval = TimeSpan.FromMilliseconds(500);

        static ClaudeDebugLog()
        {
            // The path is computed only here, so it can't change while the process runs.
            _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "claude_debug.log");
        }

        public static string LogFilePath => _filePath;

        public static void Write(string message) { }
        public static void WriteThrottled(string key, string message) { }
        public static void WriteSeparator() { }
        public static void Clear() { }
        public static void Dispose() { }
    }
}

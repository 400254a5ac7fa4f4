using System;
using System.IO;

/// <summary>Diagnostic log sink beside the application binaries.
/// Writing and flushing are currently no-ops.</summary>
internal static class FileLog
{
    /// <summary>
    /// Guards the writer and the log path.
    /// </summary>
    private static readonly object s_lock = new();
    private static StreamWriter? s_writer;
    private static readonly string s_logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ralbenor-poison-diag.log");

    public static void WriteLine(string message) { }

    public static void Flush() { }
}

/*
 * Debug-only audio logging helper: every public method carries Conditional("DEBUG"), so calls to
 * it are removed when a build does not define DEBUG. Write appends one line, stamped with the
 * local time of day, to a shared writer under a lock. WriteThrottled remembers per key when it
 * last fired, so repeats with the same key within 500 ms are dropped.
 */
namespace RALBENOR.Audio;

internal static class AudioDebugLog
{
    private static readonly object _lock = new();
    private static StreamWriter? _writer;
    private static readonly string _logPath;

    private static readonly Dictionary<string, DateTime> _lastLogTimes = new();
    private static readonly TimeSpan _throttleInterval = TimeSpan.FromMilliseconds(500);

    static AudioDebugLog()
    {
        _logPath = Path.Combine(AppContext.BaseDirectory, "claude_debug_audio.log");
    }

    [System.Diagnostics.Conditional("DEBUG")]
    public static void Write(string message)
    {
        // With no writer set, the message is dropped before the lock is taken.
        if (_writer == null)
        {
            return;
        }

        lock (_lock)
        {
            try
            {
                _writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
            }
            catch { }
        }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    public static void WriteThrottled(string key, string message)
    {
        lock (_lock)
        {
            DateTime now = DateTime.Now;
            if (_lastLogTimes.TryGetValue(key, out DateTime lastTime))
            {
                if (now - lastTime < _throttleInterval)
                {
                    return;
                }
            }
            _lastLogTimes[key] = now;
        }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    public static void WriteSeparator()
    {
    }
}

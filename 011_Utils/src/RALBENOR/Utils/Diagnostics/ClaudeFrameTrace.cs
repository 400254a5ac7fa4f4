namespace RALBENOR.Utils.Diagnostics;

/// <summary>
/// Diagnostic recorder for fade transition frames.  Disabled by default so
/// no extra work happens on the hot path.
/// </summary>
public static class ClaudeFrameTrace
{
    /// <summary>
    /// Maximum number of trace sessions retained under the output root.
    /// </summary>
    public const int MaxRetainedTraces = 5;

    /// <summary>
    /// Guards reads of activeSession.
    /// </summary>
    private static readonly object SessionLock = new();
    private static TraceSession? activeSession;
    private static bool isEnabled;

    public static bool IsEnabled
    {
        // Volatile access lets another thread see a new value without taking a lock.
        get => Volatile.Read(ref isEnabled);
        set => Volatile.Write(ref isEnabled, value);
    }

    /// <summary>
    /// Read-only access to the current in-progress trace session, or null
    /// when none is active.
    /// </summary>
    public static TraceSession? ActiveSession
    {
        get
        {
            lock (SessionLock)
            {
                return activeSession;
            }
        }
    }

    /// <summary>
    /// The output root path computed once at first use.  Surface it so a
    /// caller can show the user where traces land.
    /// </summary>
    public static string OutputRoot { get; } = ResolveOutputRoot();

    /// <summary>
    /// Puts traces under the user's Documents folder. It is computed once, when the type is first
    /// used.
    /// </summary>
    private static string ResolveOutputRoot()
    {
        string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(docs, "RALBENOR-Diagnostics", "transition-traces");
    }

    /// <summary>
    /// Intentionally no-op; kept as a stub so the public API surface is stable.
    /// </summary>
    public static void Toggle()
    {
    }

    /// <summary>
    /// Entry point for opening a session for a fade.  Currently always returns null.
    /// </summary>
    public static TraceSession? StartSession(string trigger, TimeSpan fadeDuration, IReadOnlyDictionary<string, object?>? metadata = null)
    {
        // Returns null, so callers must handle the case where no session is made.
        return null;
    }

    /// <summary>
    /// Entry point for opening a manual session.  Currently always returns null.
    /// </summary>
    public static TraceSession? StartManualSession(TimeSpan duration, IReadOnlyDictionary<string, object?>? metadata = null)
    {
        // Returns null whatever duration or metadata is passed.
        return null;
    }

    /// <summary>
    /// Manual session with the standard 5-second default duration.
    /// </summary>
    public static TraceSession? StartManualSession() => StartManualSession(TimeSpan.FromSeconds(5), null);

    internal static void TrimRetainedSessions(TraceSession session)
    {
    }
}

/// <summary>
/// One captured frame sample.
/// </summary>
public sealed class FrameSample
{
    /// <summary>
    /// Time of this sample in milliseconds.
    /// </summary>
    public double TMs { get; set; }
    public List<CanvasSampleRecord> Canvases { get; set; } = new();
    public string? LedMatrixFile { get; set; }
}

public sealed class CanvasSampleRecord
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double Alpha { get; set; }
    public string? CanvasFile { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>
/// Rgba8 holds raw pixel bytes for a canvas of Width by Height.
/// </summary>
public sealed record CanvasSnapshot(
    string Id,
    string Name,
    double Alpha,
    int Width,
    int Height,
    byte[] Rgba8);

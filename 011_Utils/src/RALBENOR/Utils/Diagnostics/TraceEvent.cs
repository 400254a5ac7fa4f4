namespace RALBENOR.Utils.Diagnostics;

/// <summary>Single event recorded against the session timeline.</summary>
public sealed class TraceEvent
{
    /// <summary>
    /// Milliseconds since the session stopwatch started, not wall-clock time.
    /// </summary>
    public double TMs { get; set; }
    public string Tag { get; set; } = string.Empty;
    /// <summary>
    /// JSON of the event payload, or its ToString() text when serialization throws; null when no
    /// payload.
    /// </summary>
    public string? Data { get; set; }
}

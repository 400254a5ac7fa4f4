namespace RALBENOR.Utils.Analytics;

/// <summary>Clears the calling thread's state set by <see cref="ThreadStateRegistry.Scoped"/> when disposed.</summary>
public readonly struct ThreadStateScope : IDisposable
{
    public void Dispose() => ThreadStateRegistry.ClearState();
}

/// <summary>What a registered thread was doing when the registry was read.</summary>
public sealed class ThreadStateSnapshot
{
    public string ThreadName { get; set; } = string.Empty;
    public int ThreadId { get; set; }
    public string CurrentOperation { get; set; } = string.Empty;
    public string? Location { get; set; }
    public double StateAgeMs { get; set; }
}

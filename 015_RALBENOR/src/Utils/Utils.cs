using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace RALBENOR.Utils;

/// <summary>
/// Shared helpers. Fire-and-forget tasks are counted while they run, in total and by the place
/// that started them, for the analytics snapshot.
/// </summary>
public static partial class Utils
{
    private static int _activeFireAndForgetCount;

    private static readonly ConcurrentDictionary<string, int> _activeByLocation = new();

    /// <summary>Number of fire-and-forget tasks still running.</summary>
    public static int ActiveFireAndForgetCount => Volatile.Read(ref _activeFireAndForgetCount);

    /// <summary>Running fire-and-forget tasks by the place ("file:line") that started them.</summary>
    public static IReadOnlyDictionary<string, int> GetActiveTasksByLocation() =>
        _activeByLocation.Where(pair => pair.Value > 0).ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>Lets <paramref name="task"/> run without awaiting it; a failure is logged.</summary>
    public static async void FireAndForget(this Task task,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        var location = $"{Path.GetFileName(file)}:{line}";
        Interlocked.Increment(ref _activeFireAndForgetCount);
        _activeByLocation.AddOrUpdate(location, 1, (_, count) => count + 1);
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "FireAndForget task from {Location} failed", location);
        }
        finally
        {
            _activeByLocation.AddOrUpdate(location, 0, (_, count) => count - 1);
            Interlocked.Decrement(ref _activeFireAndForgetCount);
        }
    }
}

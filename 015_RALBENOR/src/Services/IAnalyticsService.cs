using RalvoVo.Contracts.Analytics;

namespace RALBENOR.Services;

/// <summary>
/// Tracks typed analytics events. Implementations apply runtime processing only;
/// the caller supplies the canonical event and exact canonical properties.
/// </summary>
public interface IAnalyticsService
{
    /// <summary>
    /// Tracks an event. Properties are defined by <paramref name="evt"/>, contain
    /// no arbitrary values, and are forwarded exactly.
    /// </summary>
    void Track(AnalyticsEventDef evt, Dictionary<string, object> properties = null, string? coalesceKey = null);

    /// <summary>
    /// Identifies the user with optional traits.
    /// </summary>
    void Identify(Dictionary<string, object> properties = null);

    /// <summary>
    /// Awaits all in-flight analytics and upload work. Idempotent; returns
    /// <see cref="Task.CompletedTask"/> when already drained.
    /// </summary>
    Task ShutdownAsync();
}

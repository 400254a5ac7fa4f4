namespace RALBENOR.Data.Services;

/// <summary>
/// Tracks whether the persisted application state (fixtures and layouts) has changed since the last save.
/// </summary>
public interface IDirtyTrackingService
{
    /// <summary>
    /// Invoked when the tracked state changes; null means no listener.
    /// </summary>
    System.Action? Callback{ get; set; }
}

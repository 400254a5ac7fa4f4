using RALBENOR.Data;
using RALBENOR.Data.Services;
using RALBENOR.Avalonia.Tutorial;

namespace RALBENOR.Avalonia;

/// <summary>
/// Defines the contract for Avalonia-specific service accessor.
/// </summary>
public interface IAvaloniaServiceAccessor
{
    /// <summary>
    /// Gets the TutorialService instance for the tutorial system.
    /// </summary>
    ITutorialService TutorialService { get; }

    /// <summary>
    /// Exposes the tracker of faders currently visible in the interface; callers share this one
    /// instance through the accessor.
    /// </summary>
    IVisibleFaderTracker VisibleFaderTracker { get; }

    /// <summary>
    /// Gives Avalonia code one entry point to the shared services and factories below.
    /// </summary>
    IRalbenorAvaloniaFabric RalbenorAvaloniaFabric { get; }

    /// <summary>Static application settings.</summary>
    IAppSettings AppSettings { get; }

    /// <summary>Timing configuration.</summary>
    ITimingProvider TimingProvider { get; }

}

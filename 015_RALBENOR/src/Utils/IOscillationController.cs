using RALBENOR.ViewModels.Show;

#pragma warning disable SA1629

namespace RALBENOR.Utils;

/// <summary>
/// Holds the oscillation manager that the controller drives.
/// </summary>
public interface IOscillationController
{
    /// <summary>
    /// Gets or sets the view model of the oscillation manager.
    /// </summary>
    /// <value>The OSC manager.</value>
    IOscillationManagerViewModel OscillationManager { get; set; }
}

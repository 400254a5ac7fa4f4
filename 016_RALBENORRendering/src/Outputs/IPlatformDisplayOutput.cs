/*
 * Extends an output target with display size, fullscreen state, show and hide calls, and a
 * settable display routing.
 */
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Rendering.Outputs;

/// <summary>
/// Platform-specific fullscreen/windowed output.
/// </summary>
public interface IPlatformDisplayOutput : IOutputTarget
{
    int DisplayWidth { get; set; }
    int DisplayHeight { get; set; }
    /// <summary>
    /// Init-only, so the monitor index is fixed once the output is built.
    /// </summary>
    int MonitorIndex { get; init; }
    bool IsFullscreen { get; set; }
    
    void Show();
    void Hide();

    DisplayRouting Routing { get; set; }
}

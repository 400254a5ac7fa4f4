using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;
using RALBENOR.ViewModels.Show;
using Avalonia;

namespace RALBENOR.Avalonia;

/// <summary>
/// Minimal Avalonia behavior; the behavior body is intentionally empty.
/// </summary>
public class RalbenorFaderBehavior : Behavior
{
    /// <summary>
    /// Only defers to the base class; this behavior adds nothing when attached or detached.
    /// </summary>
    protected override void OnAttached()
    {
        base.OnAttached();
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
    }
}

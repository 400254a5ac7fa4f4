using System;

namespace RALBENOR.Visualiser.Pipeline;

/// <summary>
/// State a visualiser surface reads to decide whether to do
/// any draw work this frame.
/// </summary>
public interface IVisualiserScreen
{
    /// <summary>
    /// True when draw work is allowed this frame.
    /// </summary>
    bool CanDraw { get; }

    /// <summary>
    /// True when the user can currently see the screen.
    /// </summary>
    bool IsOnScreen { get; }

    /// <summary>
    /// Post a UI-thread work item.
    /// </summary>
    void Post(Action work);
}

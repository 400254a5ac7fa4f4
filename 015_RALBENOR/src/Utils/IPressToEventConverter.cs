namespace RALBENOR.Utils;

/// <summary>
/// Turns press (true) and release (false) states into SingleClick, DoubleClick and ClickAndHold events.
/// </summary>
public interface IPressToEventConverter
{
    event EventHandler? SingleClick;

    event EventHandler? DoubleClick;

    event EventHandler? ClickAndHold;

    /// <summary>Longest gap between two clicks that still makes a double click.</summary>
    TimeSpan DoubleClickTime { get; set; }

    /// <summary>How long a press must last to make a click and hold.</summary>
    TimeSpan ClickAndHoldTime { get; set; }

    /// <summary>Feeds one press (true) or release (false).</summary>
    void Process(bool pressed);
}

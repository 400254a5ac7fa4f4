namespace RALBENOR.Output;

/// <summary>
/// Ustala kolejność wyświetlania lampek LLI na urządzeniu.
/// </summary>
public enum RalbenorLedColourListOrder
{
    /// <summary>
    /// Numeric values are part of the device protocol, so they must not be renumbered.
    /// </summary>
    Off    = 0,
    Red    = 1,
    Green  = 2,
    Blue   = 3,
    Yellow = 4,
    Purple = 5,
    Cyan   = 6,
    White  = 7
}

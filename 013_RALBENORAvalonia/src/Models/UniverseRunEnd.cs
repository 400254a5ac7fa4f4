namespace RALBENOR.Avalonia.Models;

/// <summary>
/// Which end of a stashed gap a fixture run can be placed at.
/// </summary>
public enum UniverseRunEnd
{
    /// <summary>
    /// First places the run at the start of the gap, Last at its end.
    /// </summary>
    First,
    Last,
}

namespace RALBENOR.GDTF.Models.DmxModes;

/// <summary>
/// Represents a GDTF Macro, a named command sequence for geometry control.
/// </summary>
public sealed record Macro
{
    /// <summary>Gets the name of the macro.</summary>
    public required string Name { get; init; }

    /// <summary>Gets the channel function this macro is associated with.</summary>
    public string? ChannelFunction { get; init; }

    /// <summary>Gets the macro steps.</summary>
    public IReadOnlyList<MacroStep> Steps { get; init; } = [];
}

/// <summary>
/// Represents a single step within a GDTF Macro.
/// </summary>
public sealed record MacroStep
{
    /// <summary>Gets the step duration in seconds.</summary>
    public float Duration { get; init; }

    /// <summary>Gets the DMX value operations for this step.</summary>
    public IReadOnlyList<MacroDmxValue> DmxValues { get; init; } = [];
}

/// <summary>
/// Represents a single DMX value operation within a macro step.
/// </summary>
public sealed record MacroDmxValue
{
    /// <summary>Gets the DMX channel attribute to set.</summary>
    public required string DmxChannel { get; init; }

    /// <summary>Gets the DMX value to apply.</summary>
    public required int Value { get; init; }
}

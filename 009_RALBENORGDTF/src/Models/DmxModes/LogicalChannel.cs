using RALBENOR.GDTF.Enums;

namespace RALBENOR.GDTF.Models.DmxModes;

/// <summary>
/// Represents a GDTF LogicalChannel, grouping channel functions under an attribute.
/// </summary>
public sealed record LogicalChannel
{
    /// <summary>Gets the attribute name.</summary>
    public required string Attribute { get; init; }

    /// <summary>Gets the snap behavior.</summary>
    public SnapMode Snap { get; init; }

    /// <summary>Gets the LTP master handling mode.</summary>
    public MasterMode Master { get; init; }

    /// <summary>Gets the MIB fade time in seconds.</summary>
    public float MibFade { get; init; }

    /// <summary>Gets the DMX change time limit in seconds.</summary>
    public float DmxChangeTimeLimit { get; init; }

    /// <summary>Gets the child channel functions.</summary>
    public IReadOnlyList<ChannelFunction> ChannelFunctions { get; init; } = [];

    /// <summary>
    /// Returns the currently active ChannelFunction given the value of a master channel.
    /// Evaluates mode-dependent logic: for each child function, checks if
    /// the master channel value falls within the ModeFrom..ModeTo range.
    /// </summary>
    public ChannelFunction? GetActiveFunction(string masterChannel, int masterDmxValue)
    {
        // Functions are checked in list order and the first match wins, so order decides which
        // function is active.
        ChannelFunction? defaultFunc = null;
        foreach (var func in ChannelFunctions)
        {
            // A function without a mode dependency is kept as the default, and mode-dependent
            // functions after it are still checked.
            if (!func.HasModeDependency)
            {
                defaultFunc ??= func; // default function
                continue;
            }

            // Both the master name and the value range must match; a function on another master is
            // skipped.
            if (func.ModeMaster == masterChannel && func.IsActiveForMasterValue(masterDmxValue))
                return func;
        }
        // With no match, the default function or else the first function is the fallback; null comes only from an empty list.
        return defaultFunc ?? (ChannelFunctions.Count > 0 ? ChannelFunctions[0] : null);
    }
}

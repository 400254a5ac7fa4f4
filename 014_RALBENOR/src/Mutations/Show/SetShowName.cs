using System;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Replaces the <see cref="ShowState.ShowName"/> with the value carried
/// by the mutation.
/// </summary>
/// <param name="Name">The new show name.</param>
/// <remarks>
/// <para>
/// An ordinal equality between the current <see cref="ShowState.ShowName"/>
/// and <see cref="Name"/> short-circuits to the existing instance
/// rather than constructing an identical copy.
/// </para>
/// </remarks>
public sealed record SetShowName(
    string Name
) :
    ISetupShowMutation
{
    #region ISetupShowMutation

    /// <summary>
    /// Returns a copy of the state carrying <see cref="Name"/>.
    /// </summary>
    /// <inheritdoc />
    public ShowState Apply(
        ShowState state
    )
    {
        // Ordinal comparison treats names differing only in case or culture-specific form as a
        // change, so "Main" to "main" still produces a new state.
        if (!string.Equals(state.ShowName, Name, StringComparison.Ordinal))
        {
            return state with { ShowName = Name };
        }

        // Returning the same instance lets callers detect the no-op by reference and skip
        // recording an edit that alters nothing.
        return state;
    }

    #endregion

    #region IMutation

    /// <summary>
    /// <c>"Set show name"</c>.
    /// </summary>
    /// <inheritdoc />
    public string Description =>
        "Set show name";

    #endregion
}

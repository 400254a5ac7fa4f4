using System.Collections.Generic;
using RALBENOR.Data.Services;

namespace RALBENOR.Services;

/// <summary>
/// Wraps a set of fixtures for the FadersView row rendering.
/// </summary>
public sealed class FixtureRowViewModel : IFixtureRowViewModel
{
    public IReadOnlyList<object> Fixtures { get; }

    /// <summary>
    /// The given list is stored as-is, so the row shows whatever that list holds.
    /// </summary>
    public FixtureRowViewModel(IReadOnlyList<object> fixtures)
    {
        Fixtures = fixtures;
    }
}

using System.Collections.Generic;
using RALBENOR.Data.Models.State.FixtureScoped.Handlers;

namespace RALBENOR.Data.Models.State.FixtureScoped;

/// <summary>
/// Fixture lifecycle handlers over the persisted program sections.
/// </summary>
public static class FixtureScopedProgramData
{
    /// <summary>
    /// Registry of section handlers applied for fixture removal and clone.
    /// </summary>
    /// <remarks>
    /// Persisted rows added by later features register a handler here so deleting or cloning
    /// a fixture folds away exactly the rows that fixture owns.
    /// </remarks>
    public static readonly IReadOnlyList<IFixtureScopedProgramData> Registry =
    [
        new FaderStatesData(),
        new OverridesData(),
        new VirtualDimmerData(),
        new OscillatorMembershipData(),
        new CanvasMappingsData(),
        new ProgramAutomationsData(),
        new PaletteLinksData()
    ];
}

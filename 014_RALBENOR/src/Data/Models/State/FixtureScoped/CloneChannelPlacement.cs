using System;

namespace RALBENOR.Data.Models.State.FixtureScoped;

/// <summary>
/// Where one source fader was placed for a fixture clone.
/// </summary>
/// <remarks>Record keeps data immutable while preserving value equality semantics.</remarks>
public sealed record CloneChannelPlacement
{
    /// <summary>
    /// Id of the source fader the clone was copied from.
    /// </summary>
    public Guid SourceChannelId { get; init; }

    /// <summary>
    /// Id of the cloned fader.
    /// </summary>
    public Guid CloneChannelId { get; init; }

    /// <summary>
    /// One based DMX address assigned to the clone.
    /// </summary>
    public int CloneDmxAddress { get; init; }

    /// <summary>
    /// Id of the fixture instance the clone was placed on.
    /// </summary>
    public Guid CloneFixtureId { get; init; }
}

using System.Text.Json.Serialization;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;
using RALBENOR.Mutations;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Bulk restore of persisted fixture mappings onto a canvas, used on
/// program load.
/// </summary>
public sealed record RestoreCanvasFixtureMappings(
    Guid CanvasId,
    IReadOnlyList<FixtureMappingEntry> Entries
) : IPerformanceShowMutation, ILockedInLiveMutation {
    /// <summary>
    /// Mutation description.
    /// </summary>
    public string Description => "Restore fixtures on canvas";

    /// <summary>
    /// This mutation changes the canvas's fixtures.
    /// </summary>
    public IEnumerable<AttributeKey> Touches
        => [new AttributeKey(CanvasId, AttributeKind.LedCanvas)];

    /// <summary>
    /// Returns the state with the canvas's fixtures replaced by
    /// <see cref="Entries"/>.
    /// </summary>
    public ShowState Apply(ShowState state)
        => state.WithCanvasFixtureEntries(CanvasId, Entries);
}

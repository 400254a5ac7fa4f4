/*
 * Holds the active show's definition as an immutable record of fixtures, logical groups, output
 * settings and video scenes, plus name and ID. FromPersistence builds it from a loaded Show, with
 * the name and ID passed in separately.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Store;

namespace RALBENOR.Data.Models.State;

[GenerateImmutable]
public sealed partial record ShowDefinitionState
{
    public ImmutableListWithValueSemantics<FixtureGroupState> Fixtures { get; init; } = new();

    public ImmutableListWithValueSemantics<FixturesLogicalGroupState> Groups { get; init; } = new();

    /// <summary>
    /// Until FromPersistence or an initializer sets them, the name is empty and the ID is
    /// Guid.Empty.
    /// </summary>
    public string ShowName { get; init; } = string.Empty;
    public Guid ShowId { get; init; } = Guid.Empty;
    public ImmutableListWithValueSemantics<OutputConfig> OutputSettings { get; init; } = new();
    public ImmutableListWithValueSemantics<VideoSceneDescriptionStore> VideoScenes { get; init; } = new();

    public static ShowDefinitionState FromPersistence(Show show, Guid showId, string showName)
    {
        // Only show is checked, so an empty name or Guid.Empty passes through unchanged.
        ArgumentNullException.ThrowIfNull(show);

        return new ShowDefinitionState
        {
            Fixtures        = show.Fixtures,
            Groups          = show.Groups,
            ShowName        = showName,
            ShowId          = showId,
            OutputSettings  = show.OutputSettings,
            VideoScenes     = show.VideoScenes
        };
    }
}

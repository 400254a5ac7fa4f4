/*
 * Holds a fixture family's edited modes and deleted mode ids, each defaulting to an empty list.
 */
namespace RALBENOR.Dialogs;

public sealed record CustomFixtureFamilyResult
{
    public IReadOnlyList<RALBENOR.Data.Models.Patch.CustomFixtureV2> Modes { get; init; } = Array.Empty<RALBENOR.Data.Models.Patch.CustomFixtureV2>();

    public IReadOnlyList<Guid> DeletedModeIds { get; init; } = Array.Empty<Guid>();
}

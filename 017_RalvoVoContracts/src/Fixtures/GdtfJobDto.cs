/*
 * Immutable job record that points to other records only by Guid and carries its ProcessingLog as
 * a list of ProcessingLogEntry records.
 */
namespace RalvoVo.Contracts.Fixtures;

public sealed record GdtfJobDto
{
    public required Guid Id { get; init; }
    public required JobStatus Status { get; init; }
    public required string SourceFilename { get; init; }
    public string? ManufacturerHint { get; init; }
    public Guid? ResultFixtureId { get; init; }
    public string? ErrorMessage { get; init; }
    public List<ProcessingLogEntry>? ProcessingLog { get; init; }
    public Guid? DuplicateFixtureId { get; init; }
    public List<Guid>? SimilarFixtureIds { get; init; }
    /// <summary>
    /// Retries is not required, so it stays zero when an initializer omits it.
    /// </summary>
    public int Retries { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
}

/*
 * Immutable fixture record: required members must be set in an object initializer, and record
 * equality compares each property, with the Modes list compared by reference.
 */
namespace RalvoVo.Contracts.Fixtures;

public record GdtfFixtureDto
{
    public required Guid Id { get; init; }
    public required string Manufacturer { get; init; }
    public required string FixtureName { get; init; }
    public required string ShortName { get; init; }
    public required FixtureStatus Status { get; init; }
    public required SourceType SourceType { get; init; }
    public List<FixtureModeInfo>? Modes { get; init; }
    public string? ReviewedBy { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
}

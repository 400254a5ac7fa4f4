/*
 * Immutable log record; every member is required, so none may be omitted.
 */
namespace RalvoVo.Contracts.Fixtures;

public sealed record ProcessingLogEntry
{
    public required string Step { get; init; }
    public required string Message { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
}

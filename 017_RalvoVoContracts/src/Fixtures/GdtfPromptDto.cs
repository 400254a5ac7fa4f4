/*
 * Immutable record of a named prompt with an integer Version; all members except Notes are
 * required, so initializers must set them.
 */
namespace RalvoVo.Contracts.Fixtures;

public sealed record GdtfPromptDto
{
    public required Guid Id { get; init; }
    public required int Version { get; init; }
    public required string Name { get; init; }
    public required string SystemPrompt { get; init; }
    public required PromptStatus Status { get; init; }
    public required string CreatedBy { get; init; }
    public string? Notes { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
}

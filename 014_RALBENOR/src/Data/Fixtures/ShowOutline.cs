namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Banks and Programs of a .show, without their fixtures.
/// </summary>
public sealed record ShowOutline
{
    /// <summary>
    /// Shared instance for an outline with no banks; records are init-only, so sharing it is fine.
    /// </summary>
    public static readonly ShowOutline Empty = new();

    /// <summary>
    /// Defaults to empty, so an outline built without banks has an empty list rather than null.
    /// </summary>
    public IReadOnlyList<BankOutline> Banks { get; init; } = [];

    /// <summary>
    /// Banks or programs could not be read, and others may be absent.
    /// </summary>
    public bool ReadFailed { get; init; }
}

public sealed record BankOutline
{
    public string Name { get; init; } = string.Empty;
    public int Order { get; init; }
    public IReadOnlyList<ProgramOutline> Programs { get; init; } = [];
}

public sealed record ProgramOutline
{
    public string Name { get; init; } = string.Empty;
    public int Order { get; init; }
}

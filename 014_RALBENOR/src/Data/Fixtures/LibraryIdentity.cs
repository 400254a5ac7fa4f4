namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Stable address of a (library, mode) pair.
/// </summary>
public sealed record LibraryIdentity(
    System.Guid LibraryId,
    string Mode);

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Read port for a fixture-entry data source. Implementations either index a SQLite database
/// or a directory of <c>.gdtfPack</c> packs — the consumers don't care which.
///
/// Match is by <see cref="Guid"/> (whatever the implementation maps to the source's identifier
/// scheme) plus the mode string. Callers that imported fixtures from MVR files where the GUID
/// was lost can use <see cref="TryRecoverIdentity"/> to fall back to a (manufacturer,
/// fixtureName, channelCount) match.
/// </summary>
public interface IFixtureLibrary
{
    /// <summary>
    /// What kind of source this library wraps. Lets adapters branch
    /// without downcasting to a concrete type.
    /// </summary>
    FixtureSource Source { get; }

    /// <summary>True if the library has an entry under this <paramref name="libraryId"/> with the given mode.</summary>
    bool CanResolve(Guid libraryId, string mode);

    /// <summary>
    /// Resolve an entry by GUID + mode and return the full metadata + per-channel event tables.
    /// Returns null if the GUID/mode is unknown to this library.
    /// </summary>
    FixtureLibraryEntry Resolve(Guid libraryId, string mode);

    /// <summary>
    /// Fallback for MVR / message-coming-from-elsewhere imports where the GUID was lost.
    /// Returns the (libraryId, mode) tuple matching manufacturer + fixtureName + channelCount,
    /// or null if not found.
    /// </summary>
    LibraryIdentity TryRecoverIdentity(string manufacturer, string fixtureName, int channelCount);
}

namespace RALBENOR.Utils;

/// <summary>
///   A fixture or group folder renamed so that it opens on Windows.
///   <paramref name="Show"/> names the containing fixture's folder for a
///   group folder and is null for a fixture folder.
/// </summary>
public sealed record RenamedFolder(string OldName, string NewName, string? Show);

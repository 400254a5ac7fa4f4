using System.Collections.Generic;

namespace RALBENOR.Services;

/// <summary>
/// Exports and imports a show as a single <c>.ralbenor</c> archive — the show's own
/// files plus the scene variations and thumbnails its LED mapping scenes
/// reference — so a show moved to another machine carries everything it needs.
/// </summary>
public interface IShowArchive
{
    /// <summary>
    /// Exports the named show to the <c>.ralbenor</c> file at <paramref name="path"/>.
    /// Returns <c>null</c> on success, otherwise a user-facing error message.
    /// </summary>
    string? Export(string showName, string path);

    /// <summary>
    /// Installs the selected show's scene variations into the local library and
    /// copies each new one's thumbnail into the user data, so its LED mapping scenes
    /// resolve here wherever the show came from. Returns the names added (empty when
    /// the library already had them all).
    /// </summary>
    IReadOnlyList<string> InstallSceneVariations(string showName);
}
